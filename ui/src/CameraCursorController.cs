using UnityEngine;

/// <summary>
/// Marks the rig that carries the 3D camera (the camera and its head are below it): camera moves
/// such as a shared camera position place this object (see UnityHelpers.SetCameraTransformation).
/// </summary>
public sealed class CameraCursorController : MonoBehaviour
{
}
