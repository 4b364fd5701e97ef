using System.Collections.Generic;
using UnityEngine;
using Spout;

/// <summary>
/// Stereo variant of the dome camera: every ring camera (left eye) gets a right-eye twin. In 3D
/// the eyes sit separation apart (swapped when inverted) with opposite lens shifts; in 2D the
/// right eyes are off. Driven by IglooCameraController (OSC), SettingsIgloo and
/// ViewerIglooControllerBridge. Written from those callers: it derives from the project's
/// IglooSpoutCamera, so it lives here and not with the dome asset's stand-ins.
/// </summary>
public class IglooSpoutCamera3D : IglooSpoutCamera {

	/// <summary>One ring position: its two eye cameras.</summary>
	public class Camera3D {
		public GameObject leftEye;
		public GameObject rightEye;
	}

	/// <summary>Stereo state of the rig.</summary>
	public class Control3D {
		public bool is3dEnabled;
		public bool isInverted;
		/// <summary>Distance between the eyes, in scene units.</summary>
		public float separation = 0.065f;
		/// <summary>Horizontal lens shift of each eye, mirrored between them.</summary>
		public float lensShift;
		public readonly List<Camera3D> cameras3D = new List<Camera3D>();
	}

	private readonly Control3D control3D = new Control3D();

	public Control3D CameraControl3D {
		get { return control3D; }
	}

	public override void createCameras(GameObject cameraPrefab)
	{
		base.createCameras(cameraPrefab);
		control3D.cameras3D.Clear();
		foreach (GameObject left in cameras)
		{
			var right = Instantiate(left, left.transform.position, left.transform.rotation) as GameObject;
			right.transform.parent = left.transform.parent;
			right.transform.localRotation = left.transform.localRotation;
			right.transform.localScale = left.transform.localScale;
			right.name = left.name + "R";
			control3D.cameras3D.Add(new Camera3D { leftEye = left, rightEye = right });
		}
		apply3d();
	}

	public override void renderTextureSizeSet(int _Width, int _Height)
	{
		base.renderTextureSizeSet(_Width, _Height);
		foreach (var pair in control3D.cameras3D)
		{
			var sender = pair.rightEye.GetComponent<Spout2SenderCustomResolution>();
			if (sender == null)
				continue;
			sender.textureWidth = _Width / numberOfCameras;
			sender.textureHeight = _Height;
			sender.createCustomResolutionTexture();
		}
	}

	public override void setSleep(bool state)
	{
		base.setSleep(state);
		apply3d();
	}

	public void set3dEnabled(bool enabled)
	{
		control3D.is3dEnabled = enabled;
		apply3d();
	}

	/// <summary>Swaps the eyes.</summary>
	public void set3dInvert()
	{
		control3D.isInverted = !control3D.isInverted;
		apply3d();
	}

	public void set3dSeparation(float separation)
	{
		control3D.separation = separation;
		apply3d();
	}

	public void set3dLensShift(float lensShift)
	{
		control3D.lensShift = lensShift;
		apply3d();
	}

	/// <summary>Places the eyes and switches the right ones on in 3D only.</summary>
	private void apply3d()
	{
		float side = control3D.isInverted ? -1f : 1f;
		float half = control3D.is3dEnabled ? control3D.separation * 0.5f * side : 0f;
		float shift = control3D.is3dEnabled ? control3D.lensShift * side : 0f;
		foreach (var pair in control3D.cameras3D)
		{
			placeEye(pair.leftEye, -half, -shift);
			placeEye(pair.rightEye, half, shift);
			var rightCamera = pair.rightEye.GetComponent<Camera>();
			if (rightCamera != null)
				rightCamera.enabled = control3D.is3dEnabled && !isSleep;
		}
	}

	private static void placeEye(GameObject eye, float offset, float lensShift)
	{
		eye.transform.localPosition = eye.transform.localRotation * new Vector3(offset, 0f, 0f);
		var perspective = eye.GetComponent<CameraPerspectiveEditor>();
		if (perspective == null)
			perspective = eye.AddComponent<CameraPerspectiveEditor>();
		perspective.lensShift = new Vector2(lensShift, 0f);
	}
}
