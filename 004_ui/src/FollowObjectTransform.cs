using UnityEngine;

/// <summary>
/// Keeps this object (the dome's camera rig) at the followed object's place, and at its rotation
/// when followRotation is set.
/// </summary>
public sealed class FollowObjectTransform : MonoBehaviour
{
	public Transform objectTransform;
	public bool followRotation;

	private void LateUpdate()
	{
		if (objectTransform == null)
			return;
		transform.position = objectTransform.position;
		if (followRotation)
			transform.rotation = objectTransform.rotation;
	}
}
