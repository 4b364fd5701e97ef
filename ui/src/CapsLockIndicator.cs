/*
 * Shows a Caps Lock warning as state 1 of this object's ToggleButton while its text control has
 * focus and Caps Lock is on, and as state 0 otherwise. Refresh reruns on focus, on unfocus and on
 * every Caps Lock change, and skips work while the toggle is disabled.
 */
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;
using aux;
using iGUI.Utils;

[RequireComponent(typeof(ToggleButton))]
public sealed class CapsLockIndicator : MonoBehaviour
{
    [SerializeField] private TextControl textControlElement;
    private ToggleButton holder;

    private bool IsVisible { get { return holder.enabled; } }

    public void Refresh()
    {
        if (!IsVisible)
            return;
        holder.CurrentState = textControlElement.Focused && InputHelper.Instance.IsCapsLockActive ? 1 : 0;
    }

	// Use this for initialization
	void Start ()
	{
	    holder = GetComponent<ToggleButton>();
		textControlElement.focusCallback += e => Refresh();
        textControlElement.unFocusCallback += e => Refresh();
        InputHelper.Instance.OnCapscLockStateWasChanged += Refresh;
	}
}
