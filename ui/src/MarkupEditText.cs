/*
 * A modal multiline text editor. Show fills the field, stores the finish and cancel callbacks,
 * shows the container and focuses the field. Confirming (button or Enter) hands the text to
 * onFinish, cancelling calls onCancel, and both hide the panel. RepositionContent recomputes the
 * layout when the panel is shown, when the wrapped text height changes, and when the keyboard
 * target moves to or from iosLayoutContainer.
 */
using UnityEngine;
using iGUI;
using aux;
using ui;
using ui.common;
using ui.text;
using System;

public class MarkupEditText : MonoBehaviour {
	[SerializeField] private iGUIElement container;
	[SerializeField] private iGUIElement messageContainer;
	[SerializeField] private iGUIElement message;
	[SerializeField] private iGUIElement iosLayoutContainer;
	[SerializeField] private Element blocker;
	[SerializeField] private Element confirm;
	[SerializeField] private Element cancel;
	[SerializeField] private iGUIScrollView scroll;
	[SerializeField] private MultilineField textField;
	public Action<bool> OnVisibilityChanged;

	private Action<string> onFinish;
	private Action onCancel;
	private iGUIElement lastTartget;
	private float lastTextHeight;

	private static Action cbc;

	public bool Visible {
		get {
			return container.enabled;
		}
		private set {
			var change = container.enabled;
			container.enabled = value;
			// Notifies only on a real change, so hiding an already hidden panel raises no event.
			if (change != value && OnVisibilityChanged != null) {
				OnVisibilityChanged(value);
			}
		}
	}

	private void Awake() {
		blocker.clickCallback += delegate() {};
		confirm.clickCallback += confirm_clickCallback;
		textField.enterKeyCallback += delegate(TextControl t) {
			confirm_clickCallback();
		};
		cancel.clickCallback += cancel_clickCallback;
		textField.valueChangeCallback += OnMessageTextChanged;
	}

	void Start () {
	
	}

	public void OnKeyboardOutChanged(iGUIElement target) {
		// Relayout happens only when focus enters or leaves iosLayoutContainer; moving between
		// other targets leaves the layout as it is.
		if (lastTartget == iosLayoutContainer || target == iosLayoutContainer) {
			RepositionContent(target == iosLayoutContainer);
		}
		lastTartget = target;
	}

	public void Show(string str, Action<string> onFinish, Action onCancel) {
		textField.Value = str;
		Visible = true;
		this.onFinish = onFinish;
		this.onCancel = onCancel;
		RepositionContent(false);
		textField.focus();
	}

	public void ForceClose() {
		// Callbacks are cleared before hiding, so a forced close triggers neither of them.
		onFinish = null;
		onCancel = null;
		Visible = false;
	}

	private void cancel_clickCallback() {
		if (onCancel != null) {
			onCancel();
		}
		Visible = false;
	}

	private void confirm_clickCallback() {
		if (onFinish != null) {
			onFinish(textField.Value);
		}
		Visible = false;
	}

	private void OnMessageTextChanged(TextControl text) {
		float height = text.Style.CalcHeight(new GUIContent(text.Value), text.getAbsoluteRectNonScaled().width);
		// Relayout only when the wrapped height changes, so typing within the same line skips it.
		if (lastTextHeight != height) {
			lastTextHeight = height;
			RepositionContent(lastTartget == iosLayoutContainer);
		}
	}

	private void RepositionContent(bool keyboardIsOut) {
		float c = 0;
		var top = 0f;
		textField.setY(top);
		c += top;
		float height;
		height = textField.Style.CalcHeight(new GUIContent(textField.Value), textField.getAbsoluteRectNonScaled().width);
		height += 18f;
		textField.setHeight(height);
		c += height;
		float change = c - scroll.areaHeight;
		scroll.areaHeight = c;
		// Shifts the scroll by the content growth: an area going from 100 to 130 moves the scroll
		// down by 30.
		scroll.setVerticalScrollPosition(scroll.scrollPosition.y + change);
		var top2 = 128;
		// The bottom margin is 128 unless the keyboard is out, when it matches the keyboard
		// height.
		var bottom = !keyboardIsOut ? 128 : Singleton<iOSLayoutCorrector>.Instance.TouchScreenKeyboardHeight;
		messageContainer.setMargin(new RectOffset(0, 0, top2, bottom));
		var h = messageContainer.getAbsoluteRectNonScaled().height;
		// The message height is the content plus 57, capped at the container height: content 200
		// in a 180 container gives 180.
		float targerHeight = Mathf.Min(9f + c + 48f, h);
		message.setHeight(targerHeight);
		messageContainer.container.refreshRect();
	}
	
}
