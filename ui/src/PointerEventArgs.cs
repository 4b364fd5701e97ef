/*
 * Pointer event data: controller index, flags, hit distance and the target transform.
 */
using UnityEngine;
using aux;
using iGUI;
using System.IO.Compression;


public struct PointerEventArgs
{
	public uint controllerIndex;
	public uint flags;
	public float distance;
	public Transform target;
}
