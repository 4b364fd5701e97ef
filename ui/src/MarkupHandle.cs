/*
 * Wraps a handle element: selection tints its fill panel, and its position is read and set through
 * the container.
 */
using UnityEngine;
using iGUI;

public class MarkupHandle : MonoBehaviour {
	[SerializeField] private iGUIElement container;
	[SerializeField] private Color fillSelected;
	[SerializeField] private iGUIPanel fill;

	public void ToggleSelection(bool selected) {
		fill.backgroundColor = selected ? fillSelected : Color.white;
	}

	public void setPosition(Vector2 pos) {
		container.setPosition(pos);
	}

	public Vector2 getPosition() {
		return container.positionAndSize.position;
	}
}
