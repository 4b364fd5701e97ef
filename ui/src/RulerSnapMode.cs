/*
 * Runs the free point-to-point ruler mode: the user drags sphere endpoints onto scene geometry,
 * and a point snaps to a nearby vertex reported by the scene raycast. Tick calls FreeModeUpdate
 * each frame. That method creates both endpoints if neither exists, picks an endpoint on mouse
 * down, moves it while the button is held and clears the selection on release. The endpoint's
 * colour shows whether it snapped.
 */
using UnityEngine;
using aux;
using vim;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

public class RulerSnapMode : RulerModeBase
{
	/// <summary>
	/// This value is replaced on every successful drag raycast, so 0.4 is only its starting value.
	/// </summary>
	private float snappingDistance = 0.4f;
	[SerializeField] private Color notSnappedColor = Color.yellow;
	[SerializeField] private Color snappedColor = Color.green;
	
	/// <summary>
	/// Endpoints kept from another mode are shown as spheres with the unsnapped colour.
	/// </summary>
	public override void OnEnabled()
	{
		base.OnEnabled();
		if (point1 != null)
		{
			point1.Enable(RulerEndpoint.Type.Sphere);
			point1.SetColor(notSnappedColor);
		}
		
		if (point2 != null)
		{
			point2.Enable(RulerEndpoint.Type.Sphere);
			point2.SetColor(notSnappedColor);
		}
	}
	
	public override void OnDisabled()
	{

	}
    
    public override void Tick()
    {
        FreeModeUpdate();
    }

	
	private void FreeModeUpdate()
	{
		if (point1 == null && point2 == null)
		{
			CreateRulerEndpointsForFreeMode();
		}
		
	    if (Input.GetMouseButtonDown(0))
	    {
			// A press that misses every endpoint leaves any earlier selection in place.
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
                SceneBuilder2.RaycastHitObj hitInfo;
                Vector3 meaningfulVertex1, meaningfulVertex2, meaningfulVertex3;
                Vector3 mousePosition = UnityHelpers.camera3dMousePosition;
                if (Input.touchCount > 0)
                {
                    mousePosition += fingerDragOffset;
                }
                Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(mousePosition);
                // The scene raycast returns the hit and three candidate vertices. When it misses,
                // the endpoint stays where it was this frame.
                if (SceneBuilder2.Instance.Raycast(ray, out hitInfo, UnityHelpers.Camera3d.farClipPlane, layerOther, out meaningfulVertex1,
                    out meaningfulVertex2, out meaningfulVertex3))
                {

					// The snap radius grows with the hit distance, so snapping feels the same at
					// any zoom. A hit 20 units away gives 0.26.
					snappingDistance = hitInfo.distance * 0.013f;
		            // sendStatisticsOnMove is cleared here, so the "Points" stat is sent only once
		            // until something sets the flag again.
		            if (sendStatisticsOnMove)
		            {
						sendStatisticsOnMove = false;  
						Statistics.AddStat(StatActionType.Ruler, "type", "Points");
		            }

                    Vector3[] vertices = {meaningfulVertex1, meaningfulVertex2, meaningfulVertex3};
                    float minDistance = float.MaxValue;
                    int closestVertexIndex = -1;
                    // Finds the nearest of the three vertices by squared distance, which avoids
                    // square roots.
                    for (int i = 0; i < vertices.Length; ++i)
                    {
                        Vector3 diff = hitInfo.point - vertices[i];
                        float sqrDistance = diff.sqrMagnitude;

                        if (sqrDistance < minDistance)
                        {
                            minDistance = sqrDistance;
                            closestVertexIndex = i;
                        }
                    }
                    Vector3 finalPoint;
                    // The squared distances are compared with the squared radius. With a radius of
                    // 0.26 (squared 0.0676), a vertex 0.2 away (squared 0.04) snaps and one 0.3
                    // away (0.09) does not.
                    if (minDistance < snappingDistance * snappingDistance)
                    {
						selectedForDrag.SetColor(snappedColor);
                        finalPoint = vertices[closestVertexIndex];
                    }
                    else
                    {
						selectedForDrag.SetColor(notSnappedColor);
                        finalPoint = hitInfo.point;
                    }

                    selectedForDrag.transform.position = finalPoint;
                }
	        }
	    }
	    
	    if (Input.GetMouseButtonUp(0))
	    {
	        selectedForDrag = null;
	    }
	}
	
	/// <summary>
	/// Places the new spheres one camera-right unit either side of the gizmo position, both
	/// coloured as unsnapped.
	/// </summary>
	private void CreateRulerEndpointsForFreeMode()
	{	
		Vector3 newCenterPoint = CalculateNewGizmosPosition();
		point1 = Singleton<Ruler>.Instance.CreateRulerEndpoint(newCenterPoint + mainCameraTransform.right, RulerEndpoint.Type.Sphere);
		point1.SetColor(notSnappedColor);
		point2 = Singleton<Ruler>.Instance.CreateRulerEndpoint(newCenterPoint - mainCameraTransform.right, RulerEndpoint.Type.Sphere);
		point2.SetColor(notSnappedColor);
	}
}
