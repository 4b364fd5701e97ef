/*
 * Moves the eyes of each registered left/right camera pair apart to make a stereo image. While 3D
 * is on, Update scales the eyeSpacing and lensShift sliders by their maxima, flips them when
 * isInverted is set, and writes them to every pair each frame. Set3dEnabled zeroes both values and
 * switches the right-eye cameras off, or back on. Pairs have no effect until they are added
 * through AddCamera3D or the cameras3D list.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class CameraControl3D : MonoBehaviour
{
	[Range(0f,1f)]
	public float eyeSpacing = 0f;
	[Range(0f,1f)]
	public float lensShift = 0f;

	public float eyeSpacingMax = .3f;
	public float lensShiftMax = .1f;

	public bool isInverted = false;

	[HideInInspector] public List<Camera3D> cameras3D = new List<Camera3D>();
	[HideInInspector] public bool is3dEnabled = true;

	/// <summary>
	/// The sliders are written again every frame while 3D is on, so a value passed straight to
	/// either setter lasts only until the next Update.
	/// </summary>
	void Update()
	{	
		if(is3dEnabled)
		{		
			SetEyeSpacingHorizontal(eyeSpacing,isInverted);
			SetLensShiftHorizontal(lensShift,isInverted);
		}
		
	}
	
	

	public void AddCamera3D(Camera3D camera)
	{
		cameras3D.Add(camera);
	}
	

	//
	// Set the eye spacing
	//
	public void SetEyeSpacingHorizontal(float value, bool invert)
	{
		
		value *= eyeSpacingMax;

		if(invert)
		{
			value *= -1f;
		}
		
		// Each eye takes half the spacing, in opposite directions. With eyeSpacing 1 and max .3,
		// the left eye sits at x -0.15 and the right eye at 0.15; inverting swaps them.
		value *= .5f;
		
		cameras3D.ForEach(delegate(Camera3D t) {
			t.leftEye.transform.localPosition = new Vector3(-value, t.leftEye.transform.localPosition.y, t.leftEye.transform.localPosition.z);
			t.rightEye.transform.localPosition = new Vector3(value, t.rightEye.transform.localPosition.y, t.rightEye.transform.localPosition.z);
		});
	}

	public void SetLensShiftHorizontal(float value, bool invert)
	{
		value *= lensShiftMax;

		if(invert)
		{
			value *= -1f;
		}
		
		// The lens shift is not halved; the two eyes get it with opposite signs, through their
		// CameraPerspectiveEditor components.
		cameras3D.ForEach(delegate(Camera3D t) {
			t.leftEye.transform.GetComponent<CameraPerspectiveEditor>().lensShift = new Vector2(value, 0f);
			t.rightEye.transform.GetComponent<CameraPerspectiveEditor>().lensShift = new Vector2(-value, 0f);
		});
	}
	

	
	public void Invert()
	{
		isInverted = !isInverted;
	}
	
	public void Set3dEnabled(bool state)
	{
		
		is3dEnabled = state;

		if(!is3dEnabled)
		{

			// Both values are zeroed first, so the left eye is left centred as a plain camera.
			// Once is3dEnabled is false, Update stops writing the sliders.
			SetEyeSpacingHorizontal(0f, isInverted);
			SetLensShiftHorizontal(0f, isInverted);
			
			cameras3D.ForEach(delegate(Camera3D t) {
				t.rightEye.transform.GetComponent<Camera>().enabled = false;
			});		
		}
		
		if(is3dEnabled)
		{

			cameras3D.ForEach(delegate(Camera3D t) {
				t.rightEye.transform.GetComponent<Camera>().enabled = true;
			});
		}
	}
	
	
	
	public void SetCullingMasks(LayerMask _cullingMask, LayerMask _cullingMask3D)
	{
		cameras3D.ForEach(delegate(Camera3D t) {
			t.rightEye.transform.GetComponent<Camera>().cullingMask = _cullingMask3D;
			t.leftEye.transform.GetComponent<Camera>().cullingMask = _cullingMask;
		});
	}


}


[System.Serializable]
public class Camera3D
{
	public Camera leftEye;
	public Camera rightEye;	
}
