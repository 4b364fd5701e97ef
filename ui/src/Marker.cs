/*
 * Marker issue object that is never a clash, is drawn half transparent and is turned toward the
 * camera by RotateOnCamera. In Igloo or VR mode it yaws toward the camera's position; otherwise it
 * takes the camera's yaw plus 180 degrees.
 */
using UnityEngine;

public class MarkerGameObject : IssueGOBase 
{
	#region public methods
	public override void SetColor(Color color)
	{
		// Alpha is forced to 0.5 whatever the caller passes, so every marker colour is half
		// transparent.
		color.a = 0.5f;
		mRenderer.material.color = color;
	}
	public override bool IsClash()
	{
		return false;
	}
	#endregion
	#region private and internal methods
	protected override void HandleSelected()
	{
	}
	protected override void HandleUnselected()
	{
		//last bcf command should keep information about last visible state of marker (to show or unvisible).
	}
    public override void CheckRangeVisibility(bool IglooOrVR)
    {
        if (IglooOrVR)
        {
            var vectorToCamera = cameraTransform.position - cachedTransform.position;
            bool isVisible = vectorToCamera.sqrMagnitude < 1;
            disableViewFlags.Set((int)DisableViewFlags.Reason.OutOfDistance, isVisible);
        }
    }
    public override void RotateOnCamera(bool IglooOrVR)
    {
        if (IglooOrVR)
        {
            // Zeroing y keeps the marker upright so it turns only around the vertical axis.
            var vectorToCamera = cameraTransform.position - cachedTransform.position;
            vectorToCamera.y = 0;
            // With the camera straight above or below, the flattened vector is zero and the
            // previous facing is kept.
            if (vectorToCamera != Vector3.zero)
                cachedTransform.forward = vectorToCamera;
        }
        else
            cachedTransform.rotation = Quaternion.Euler(0, 180f + cameraTransform.eulerAngles.y, 0); //rotate to "look" to camera.
    }

    #endregion
}
