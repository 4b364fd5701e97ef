/*
 * Holds one camera sample: its time, position, up and forward vectors, and field of view.
 */
using UnityEngine;

public class Frame
{
	public double timer;

	public float FOV = -1f;

	public Vector3 CamPos;

	public Vector3 Up;

	public Vector3 Forward;

	public Frame(double t, Vector3 p, Vector3 up, Vector3 forward, float fov)
	{
		timer = t;
		CamPos = p;
		Up = up;
		Forward = forward;
		FOV = fov;
	}
}
