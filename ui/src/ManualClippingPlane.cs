/*
 * Each frame, while the serialized flag is on and a scene builder exists, sends the scene builder
 * a clipping plane through this object's position, facing its up axis.
 */
using UnityEngine;

public class ManualClippingPlane : MonoBehaviour {
    [SerializeField]
    private bool penabled = false;

    bool lastEnabled;
	void Start () {
        lastEnabled = penabled;
    }
	
	// Update is called once per frame
	void Update () {
        if (SceneBuilder2.Instance == null)
        {
            return;
        }

        lastEnabled = penabled;

        if (penabled)
        {
            var normal = gameObject.transform.up;
            // The offset is minus the dot product of position and normal: at position (0,2,0) with
            // up (0,1,0) it is -2.
            SceneBuilder2.Instance.SetClippingPlane(normal, -Vector3.Dot(gameObject.transform.position, normal), false);
            SceneBuilder2.Instance.renderDisableScreenshotRequest();
        }
    }
}
