/*
 * Shows a vertical list of colour buttons and reports which one the user picks. Init destroys the
 * previous buttons, creates one ToggleColor per colour at top plus index times itemHeight, and
 * wires each button's click to Choose with its own index. Choose compares the index with the
 * stored selection: a new index is stored and raises onSelected, while the current one raises
 * clickedOnSelected.
 */
using System;
using System.Collections.Generic;
using iGUI;
using ui.common;
using UnityEngine;

/// <summary>
/// A round button that shows a colour (the ruler's colour, the picker's choices).
/// </summary>
[RequireComponent(typeof(Area))]
public sealed class ToggleColor : MonoBehaviour
{
	public event Action<ToggleColor> clickCallback;

	public Color Color { get; private set; }

	private Area area;

	private void Awake()
	{
		area = GetComponent<Area>();
		// Re-raises the Area click with this button as the argument, so listeners can tell which
		// button was hit.
		area.clickCallback += () => { if (clickCallback != null) clickCallback(this); };
	}

	public void SetData(Color color)
	{
		Color = color;
		// Looks the Area up here as well, so SetData works even when called before Awake has run.
		if (area == null)
			area = GetComponent<Area>();
		area.setBackgroundColor(color);
	}
}

/// <summary>
/// A drop-down list of colours: one ToggleColor per colour in the container. Choosing another
/// colour raises onSelected (colour and index); choosing the selected one raises clickedOnSelected.
/// </summary>
public sealed class GUIColorPicker : MonoBehaviour
{
	public iGUIElement container;
	[SerializeField]
	private ToggleColor itemPrefab;
	[SerializeField]
	private float itemHeight = 40f;
	[SerializeField]
	private float top = 16f;

	public event Action<Color, int> onSelected;
	public event Action clickedOnSelected;

	private readonly List<ToggleColor> items = new List<ToggleColor>();
	private int selected = -1;

	public void Init(List<Color> colors, int selectedIndex)
	{
		foreach (var item in items)
			Destroy(item.gameObject);
		items.Clear();
		for (int i = 0; i < colors.Count; i++)
		{
			var instance = Instantiate(itemPrefab.gameObject) as GameObject;
			instance.transform.parent = container.transform;
			var item = instance.GetComponent<ToggleColor>();
			item.SetData(colors[i]);
			var element = instance.GetComponent<iGUIElement>();
			element.setY(top + i * itemHeight);
			// Each closure gets its own copy; capturing i directly would give every button the
			// value i has after the loop.
			int index = i;
			item.clickCallback += t => Choose(index);
			items.Add(item);
		}
		container.refreshRect();
		// An out-of-range index is clamped, e.g. 5 with three colours becomes 2, and the starting
		// choice is announced through onSelected.
		selected = Mathf.Clamp(selectedIndex, 0, colors.Count - 1);
		if (selected >= 0 && onSelected != null)
			onSelected(items[selected].Color, selected);
	}

	public void Toggle()
	{
		ToggleVisible(!container.enabled);
	}

	public void ToggleVisible(bool visible)
	{
		container.setEnabled(visible);
	}

	private void Choose(int index)
	{
		if (index == selected)
		{
			if (clickedOnSelected != null)
				clickedOnSelected();
			return;
		}
		selected = index;
		if (onSelected != null)
			onSelected(items[index].Color, index);
	}
}
