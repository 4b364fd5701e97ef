/*
 * A billboard marker for a clash issue. Start picks its texture from how many items the clash
 * holds, which requires mcomp to be assigned first. Selecting the marker hides its GameObject and
 * unselecting shows it again. Each range check sets the OutOfRange disable flag from the squared
 * distance to the camera.
 */
using UnityEngine;
using vim;
using Color = UnityEngine.Color;

public class ClashGameObject : IssueGOBase
{
    [SerializeField] Texture2D normalTex;
    [SerializeField] Texture2D groupTex;
    /// <summary>
    /// Kept squared so the distance test needs no square root: 70 units gives 4900.
    /// </summary>
    const float thresholdSqr = 70f * 70f;

    void Start()
    {
        if (mcomp != null)
        {
            // A null or single-item list uses normalTex, and two or more items use groupTex.
            mRenderer.material.mainTexture = mcomp.data.clash.Items == null || mcomp.data.clash.Items.Count <=1  ? normalTex : groupTex;
        }
        else
        {
            Debug.LogError("mcomp should be assigned to clash before start");
        }
    }
    // IssueGOBase interface


    public override bool IsClash()
    {
        return true;
    }
    protected override void HandleSelected()
    {
        gameObject.SetActive(false);
    }
    protected override void HandleUnselected()
    {
        gameObject.SetActive(true);
    }

    public override void SetColor(Color color)
    {
        mRenderer.material.color = color;
    }
    public override void CheckRangeVisibility(bool IglooOrVR)
    {
        if (cam.orthographic)
        {
            // In orthographic view distance is ignored and range never hides the marker.
            disableViewFlags.Set(DisabledFlags.OutOfRange, false);
        }
        else
        {
            float sqrDist;
            sqrDist = (cameraTransform.position - cachedTransform.position).sqrMagnitude;
            // The marker is hidden when nearer than 1 unit (squared distance below 1) or farther
            // than 70 units (squared above 4900).
            bool isTooClose = sqrDist < 1f;
            bool isTooFarAway = sqrDist > thresholdSqr;
            disableViewFlags.Set(DisabledFlags.OutOfRange, isTooFarAway || isTooClose);
        }
    }
    public override void RotateOnCamera(bool IglooOrVR)
    {
        // Turns the marker toward the camera on every call, whatever the IglooOrVR argument.
        cachedTransform.LookAt(cameraTransform);
    }
    // IssueGOBase interface end
}
