/*
 * Switches between a normal and a hover child view alongside the base style changes, and hides
 * both in the passive style.
 */
using iGUI;
using UnityEngine;

public class ToggleViews : iGUIStyleController
{
	[SerializeField]
	iGUIElement viewNormal, viewHover;

	override protected void SetNormalStyle()
	{
		base.SetNormalStyle();

		viewNormal.setEnabled(true);
		viewHover.setEnabled(false);
	}

	override protected void SetHoverStyle()
	{
		base.SetHoverStyle();

		viewNormal.setEnabled(false);
		viewHover.setEnabled(true);
	}

	protected override void SetPassiveStyle ()
	{
		base.SetPassiveStyle();

		viewNormal.setEnabled(false);
		viewHover.setEnabled(false);
	}
}
