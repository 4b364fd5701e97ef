/*
 * A panel child whose constructor, Minimize and Open are all empty.
 */
using UnityEngine;
using aux;

using ui.screens;

public sealed class CameraShareAsRightPanel : PanelChild
{
	public CameraShareAsRightPanel ()
	{
	}

	public override void Minimize ()
	{
	}

	public override void Open ()
	{
	}

}
