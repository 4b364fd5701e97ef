/*
 * Two-state visual toggle. Awake routes clicks from one or two clickable elements into
 * clickCallback, which receives this component. SetState or Toggle then swap which of viewOn and
 * viewOff is enabled. A click does not change the state by itself, so a listener has to call
 * Toggle or SetState.
 */
using UnityEngine;
using iGUI;

public class ComplexToggle : MonoBehaviour
{
	[SerializeField]
	private bool _state = false;
	public iGUIElement container;
	
	[SerializeField]
	private ui.common.Element clickerOn;
	[SerializeField]
	private ui.common.Element clickerOff;

	[SerializeField]
	private iGUIElement viewOn;
	[SerializeField]
	private iGUIElement viewOff;
	public event System.Action<ComplexToggle> clickCallback;

	void Awake()
	 {
		clickerOn.clickCallback += OnClick;
		// When both fields point at the same element, subscribing only once keeps OnClick from
		// firing twice per click.
		if (clickerOn != clickerOff)
			clickerOff.clickCallback += OnClick;
	}

	void OnClick()
	{
		if (clickCallback != null)
			clickCallback(this);
	}

	void OnValidate()
	{
		if (_state)
		{
			viewOff.setEnabled(false);
			viewOn.setEnabled(true);
		}
		else
		{
			viewOn.setEnabled(false);
			viewOff.setEnabled(true);
		}
	}

	public bool On
	{
		get { return _state; }
	}

	public void SetState(bool on)
	{
		if (_state != on)
		{
			_state = on;
			if (on)
			{
				viewOff.setEnabled(false);
				viewOn.setEnabled(true);
			}
			else
			{
				viewOn.setEnabled(false);
				viewOff.setEnabled(true);
			}
		}
	}
	
	public void Toggle()
	{
		SetState(!_state);
	}

	public void ToggleVisible(bool enabled)
	{
		if (container == null)
			container = gameObject.GetComponent<iGUIElement>();

		if (container != null)
			container.setEnabled(enabled);
	}
}
