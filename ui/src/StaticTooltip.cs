using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A uGUI tooltip bound to an element: its panel (with the text set by SetText) shows while the
/// pointer is over the element, when there is a text.
/// </summary>
public sealed class StaticTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	[SerializeField] private GameObject panel;
	[SerializeField] private Text label;

	private string text = string.Empty;

	public void SetText(string value)
	{
		text = value ?? string.Empty;
		if (label != null)
			label.text = text;
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		if (panel != null)
			panel.SetActive(text.Length > 0);
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		if (panel != null)
			panel.SetActive(false);
	}
}
