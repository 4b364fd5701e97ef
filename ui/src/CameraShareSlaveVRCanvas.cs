/*
 * Places a world-space canvas in front of a given viewpoint in forced VR mode and shows it only
 * while the local user is a camera-share slave. Outside forced VR the object deactivates itself in
 * Awake, leaving trns unset.
 */
using amazon.lib.Notifier;
using UnityEngine;

public class CameraShareSlaveVRCanvas : MonoBehaviour
{
    #region Methods

    private void Awake()
    {
        if (!VRManager.VRForced)
        {
            gameObject.SetActive(false);
            return;
        }

        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += HandleCameraShareStateChange;
        trns = gameObject.transform;
    }

    private void OnDestroy()
    {
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State -= HandleCameraShareStateChange;
    }

    private void HandleCameraShareStateChange(NetworkUser.CameraShareState state)
    {
        ToggleActiveForCameraShare(state == NetworkUser.CameraShareState.Slave);
    }

    private void ToggleActiveForCameraShare(bool active)
    {
        canvas.enabled = active;
    }

    public Vector3 UpdatePos(Vector3 position, Vector3 forward)
    {
        // The canvas sits reticleDist (10) units along forward, and looking at a point one unit
        // further keeps its forward axis aligned with forward; the method returns that position.
        trns.position = position + forward * reticleDist;
        trns.LookAt(position + forward * (reticleDist + 1));
        return trns.position;
    }

    #endregion Methods

    #region Fields

    [SerializeField]
    private Canvas canvas;

    private Transform trns;
    private float reticleDist = 10.0f;

    #endregion Fields
}
