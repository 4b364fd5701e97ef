using iGUI;
using UnityEngine;

/// <summary>
/// An element of an iGUI row that can be taken out of the row: ignored, it is hidden so that its
/// container lays out the other elements without it.
/// </summary>
[RequireComponent(typeof(iGUIElement))]
public sealed class MyLayoutElement : MonoBehaviour
{
	private iGUIElement _element;
	private bool ignoreLayout;

	public iGUIElement element
	{
		get
		{
			if (_element == null)
				_element = GetComponent<iGUIElement>();
			return _element;
		}
	}

	public bool IgnoreLayout
	{
		get { return ignoreLayout; }
		set
		{
			if (ignoreLayout == value)
				return;
			ignoreLayout = value;
			element.setEnabled(!value);
			if (element.container != null)
				element.container.refreshRect();
		}
	}
}
