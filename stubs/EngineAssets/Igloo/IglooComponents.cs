// Stand-in for the dome (Igloo) asset's camera helpers: FollowObjectTransform keeps its object on another object's position (and
// rotation when asked), CameraPerspectiveEditor holds an eye camera's lens shift (the projection itself is rendering, not rebuilt).
using UnityEngine;

public class FollowObjectTransform : MonoBehaviour
{
	public Transform objectTransform;
	public bool followRotation = true;

	private void LateUpdate()
	{
		if (objectTransform == null)
		{
			return;
		}
		transform.position = objectTransform.position;
		if (followRotation)
		{
			transform.rotation = objectTransform.rotation;
		}
	}
}

public class CameraPerspectiveEditor : MonoBehaviour
{
	public Vector2 lensShift;
}
