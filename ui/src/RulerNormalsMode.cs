/*
 * Runs the ruler mode that measures along a surface normal: the user drags one cone endpoint
 * across scene geometry, and the other endpoint is placed where a ray cast from that hit along the
 * surface normal lands. Tick drives NormalsModeUpdate each frame. That method creates the endpoint
 * pair if there is none, picks an endpoint on mouse down, drags it while the button is held and
 * clears the selection on release. DragByRay places the dragged endpoint, and
 * PositionDestinationRulerEndpoint places its partner.
 */
using UnityEngine;
using aux;
using vim;
using Vector3 = UnityEngine.Vector3;

public class RulerNormalsMode : RulerModeBase
{
	public override void OnEnabled()
	{
		base.OnEnabled();
		// Endpoints kept from another mode are switched to cones and turned to face each other;
		// each endpoint that is null is skipped.
		if (point1 != null)
		{
			point1.Enable(RulerEndpoint.Type.Cone);
		}
		
		if (point2 != null)
		{
			point2.Enable(RulerEndpoint.Type.Cone);
		}
		
		if (point1 != null && point2 != null)
		{
			point1.transform.LookAt(point2.transform.position);
			point2.transform.LookAt(point1.transform.position);
		}
	}
	
	public override void OnDisabled()
	{
		
	}
    
    public override void Tick()
    {
        NormalsModeUpdate();
    }

	/// <summary>
	/// Endpoints are created only when both are null, one camera-right unit either side of the
	/// gizmo position, and they face each other.
	/// </summary>
	private void NormalsModeUpdate()
	{
		if (point1 == null && point2 == null)
		{
			 Vector3 newCenterPoint = CalculateNewGizmosPosition();
			point1 = Singleton<Ruler>.Instance.CreateRulerEndpoint(newCenterPoint + mainCameraTransform.right, RulerEndpoint.Type.Cone);
			 point2 = Singleton<Ruler>.Instance.CreateRulerEndpoint(newCenterPoint - mainCameraTransform.right, RulerEndpoint.Type.Cone);
			
			point1.transform.LookAt(point2.transform.position);
			point2.transform.LookAt(point1.transform.position);
		}
		
	    if (Input.GetMouseButtonDown(0))
	    {
			// A press that misses every endpoint keeps any earlier selection rather than clearing
			// it.
			RulerEndpoint point = RaycastOnRulerEndpoint();
			if (point != null)
			{
				selectedForDrag = point;
			}
	    }
		
	    if (Input.GetMouseButton(0))
	    {
	        if (selectedForDrag != null)
	        {
		        SceneBuilder2.Instance.renderDisableScreenshotRequest();
	            Vector3 mousePosition = UnityHelpers.camera3dMousePosition;
                // On touch input, fingerDragOffset moves the ray's screen point, so the dragged
                // point does not sit directly under the finger.
                if (Input.touchCount > 0)
                {
                    mousePosition += fingerDragOffset;
                }
               
	            Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(mousePosition);
	            DragByRay(ray, selectedForDrag);
	        }
	    }
	    
	    if (Input.GetMouseButtonUp(0))
	    {
	        selectedForDrag = null;
	    }
	}
	
    /// <summary>
    /// Moves the dragged endpoint to the first hit on layerOther and sets the partner from that
    /// hit's normal. If the ray hits nothing, neither endpoint moves.
    /// </summary>
    public void DragByRay(Ray ray, RulerEndpoint point)
    {
        Vector3 hitPoint;
        Vector3 normal;
        bool flip;
     
        if (UnityHelpers.Raycast(ray, out hitPoint, out normal, out flip, UnityHelpers.Camera3d.farClipPlane, layerOther))
        {
		    if (sendStatisticsOnMove)
		    {
				sendStatisticsOnMove = false;  
				Statistics.AddStat(StatActionType.Ruler, "type", "Laser");
		    }
		    // The normal is negated when the raycast reports flip, so the partner ray leaves from
		    // the side the surface was hit from.
		    if (flip)
            {
                normal = -normal;
            }
            point.transform.position = hitPoint;
            point.Enable(RulerEndpoint.Type.Cone);
            // Either endpoint can be dragged; the partner is always the other one.
            RulerEndpoint pointDestination = point == point1 ? point2 : point1;
            // The partner ray starts 0.01 units along the normal, just off the surface that was
            // hit. Example: a hit at (0,0,0) with normal (0,1,0) casts from (0,0.01,0) upward.
            PositionDestinationRulerEndpoint(pointDestination,hitPoint + normal * 0.01f, normal);            
            point.transform.LookAt(pointDestination.transform.position);
        }
    }
    
    /// <summary>
    /// Records in infinityDistance whether the normal ray hit nothing, and places the endpoint
    /// either at the hit or at a fixed distance.
    /// </summary>
    private void PositionDestinationRulerEndpoint(RulerEndpoint point, Vector3 origin, Vector3 direction)
    {
        Ray ray = new Ray(origin, direction);
        Vector3 hitPoint;
        infinityDistance = !UnityHelpers.Raycast(ray, out hitPoint, UnityHelpers.Camera3d.farClipPlane, layerOther);
        if (!infinityDistance)
        {
            point.transform.position = hitPoint;
            point.Enable(RulerEndpoint.Type.Cone); 
        }
        else
        {
            // With no hit, the endpoint becomes a LongCone 2.99 units from the origin. From
            // (0,0.01,0) going up, it lands at (0,3.0,0).
            point.transform.position = origin + direction.normalized * 2.99f;
			point.Enable(RulerEndpoint.Type.LongCone);
        }
        point.transform.LookAt(origin);
    }
}
