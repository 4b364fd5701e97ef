/*
 * Event data for gaze events, carrying only a distance value.
 */
using UnityEngine;

public struct GazeEventArgs
{
	public float distance;
}
