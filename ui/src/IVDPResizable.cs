/*
 * Receives a notification after its container has been resized.
 */
using UnityEngine;

public interface IVDPResizable
{
	void OnResized();
}
