/*
 * Base for the ruler mode components. It routes the endpoint, drag and layer state through the
 * RulerSharedData given to Init, which must be called before any property is used. It provides
 * helpers to place a new gizmo in front of the camera and to find which endpoint lies under the
 * pointer. Subclasses supply OnDisabled and Tick.
 */
using UnityEngine;
using aux;

public abstract class RulerModeBase : MonoBehaviour, IRulerMode
{
	protected RulerSharedData data;
	/// <summary>
	/// Offset kept for subclasses; 45 on the y axis.
	/// </summary>
	protected Vector3 fingerDragOffset = new Vector3(0f, 45f, 0f);
    
    #region IRulerMode implementation

    public bool sendStatisticsOnMove { get; set; }

    protected RulerEndpoint point1
    {
        get { return data.point1; }
        set { data.point1 = value; }
    }
    protected RulerEndpoint point2
    {
        get { return data.point2; }
        set { data.point2 = value; }
    }
    protected RulerEndpoint selectedForDrag
    {
        get { return data.selectedForDrag; }
        set { data.selectedForDrag = value; }
    }
    protected RulerEndpoint lastSelectedForDrag
    {
        get { return data.lastSelectedForDrag; }
        set { data.lastSelectedForDrag = value; }
    }
    protected Transform mainCameraTransform
    {
        get { return data.mainCameraTransform; }
        set { data.mainCameraTransform = value; }
    }
    protected bool infinityDistance
    {
        get { return data.infinityDistance; }
        set { data.infinityDistance = value; }
    }
    protected int layerRuler
    {
        get { return data.layerRuler; }
        set { data.layerRuler = value; }
    }
    protected int layerOther
    {
        get { return data.layerOther; }
        set { data.layerOther = value; }
    }

    #endregion

    public void Init(RulerSharedData data)
    {
        this.data = data;
    }

    public virtual void OnEnabled()
    {
        // Subclasses that override this should keep the flag in mind: Ruler.Reset depends on it
        // being set here when a mode is re-enabled.
        sendStatisticsOnMove = true;            //Sending statistics periodically while moving
    }

    public abstract void OnDisabled();
	public abstract void Tick();

    protected Vector3 CalculateNewGizmosPosition()
    {
        Vector3 intersectPoint, addPosition;
        // Casts through the centre of the 3D view, so new gizmos land where the user is looking.
        Ray centerRay = UnityHelpers.Camera3d.ScreenPointToRay(
            new Vector3(UnityHelpers.Width3d / 2f, UnityHelpers.Height3d / 2f, 0f));
        if (UnityHelpers.Raycast(centerRay, out intersectPoint, UnityHelpers.Camera3d.farClipPlane, data.layerOther))
        {
            //if we've intersected model, place Gizmos at 2/3 of distance to hit point
            addPosition = (intersectPoint - data.mainCameraTransform.position) * 2f / 3f;
        }
        else
        {
            //if we didn't hit the model - place point in front of camera at 14 ft
            float distanceToRulerPosition = 14f;
            addPosition = distanceToRulerPosition * data.mainCameraTransform.forward;
        }

        return data.mainCameraTransform.position + addPosition;
    }

    // Note: This will check for gameobjects under your finger/mouse. If it finds one of them is an endpoint of 
    // the ruler, it will return it. Otherwise it returns null.
    protected RulerEndpoint RaycastOnRulerEndpoint()
    {
        if (UnityHelpers.Camera3d == null) return null;
        Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);
        RaycastHit hit;
        // Only the ruler layer is tested, so scene geometry in front of a gizmo does not block
        // picking it. The layer index is turned into a single-bit mask here, whereas layerOther is
        // already a mask.
        if (Physics.Raycast (ray, out hit, UnityHelpers.Camera3d.farClipPlane, 1 << this.data.layerRuler)) {
            if (this.data.point1 != null && hit.collider.gameObject == this.data.point1.obj)
            {
                return this.data.point1;
            }
            if (this.data.point2 != null && hit.collider.gameObject == this.data.point2.obj){
                return this.data.point2;
            }
        }
        return null;
    }

    public virtual void OnCreatingIssue() { }
    public virtual void OnFinishedIssueCreation() { }

}
