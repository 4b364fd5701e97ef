/*
 * A singleton text-entry popup. Show fills and focuses a multiline field and stores the finish and
 * cancel callbacks. Confirming, by button or by Enter, passes the field's text to the finish
 * callback and hides the popup; cancelling calls the cancel callback and hides it. Visibility
 * changes are reported to the click blocker panel and to OnVisibilityChanged. While the user
 * types, the field, its scroll area and the message box are resized to fit the text and the
 * keyboard margin.
 */
using UnityEngine;

using ui;
using ui.text;
using ui.common;
using iGUI;
using aux;

public class ProjectSaveAsMessage : MonoBehaviour
{
	public static ProjectSaveAsMessage Instance { get { return aux.Singleton<ProjectSaveAsMessage>.Instance; } }
	[SerializeField]
	private iGUIElement container;
	[SerializeField]
	private iGUIElement messageContainer;
	[SerializeField]
	private iGUIElement message;
	[SerializeField]
	private iGUIElement iosLayoutContainer;
	[SerializeField]
	private Element blocker;
	[SerializeField]
	private Element confirm;
	[SerializeField]
	private Element cancel;
	[SerializeField]
	private iGUIScrollView scroll;
	[SerializeField]
	private MultilineField textField;

	public System.Action<bool> OnVisibilityChanged;

	private System.Action<string> onFinish;
	private System.Action onCancel;

	private bool Visible
	{
		// Visibility is the container's enabled flag. The setter notifies only on a real change,
		// so hiding a popup that is already hidden sends nothing.
		get { return container.enabled; }
		set
		{
			bool oldValue = container.enabled;
			container.enabled = value;
			if( oldValue != value )
			{
				Singleton<ClicksBlockerPanel5>.Instance.ProjectSaveAsMessageVisibilityChanged( value );
				if( OnVisibilityChanged != null ) OnVisibilityChanged( value );
			}
		}
	}

	private void Awake()
	{
		// An empty handler, so clicks on the blocker do nothing and do not close the popup.
		blocker.clickCallback += delegate { };
		confirm.clickCallback += confirm_clickCallback;
		textField.enterKeyCallback += delegate { confirm_clickCallback(); };
		cancel.clickCallback += cancel_clickCallback;

		textField.valueChangeCallback += OnMessageTextChanged;
	}

	private void Start()
	{
	}

	public void Show( string str, System.Action<string> onFinish, System.Action onCancel = null )
	{
		textField.Value = str;
		Visible = true;

		this.onFinish = onFinish;
		this.onCancel = onCancel;

		textField.focus();
	}

	public void ForceClose()
	{
		// The callbacks are dropped before hiding, so neither the finish nor the cancel callback
		// runs.
		onFinish = null;
		onCancel = null;

		Visible = false;
	}

	private void cancel_clickCallback()
	{
		if( onCancel != null ) onCancel();
		Visible = false;
	}

	private void confirm_clickCallback()
	{
		if( onFinish != null ) onFinish( textField.Value );
		Visible = false;
	}

	private void OnMessageTextChanged( TextControl text )
	{
		GUIContent content = new GUIContent( text.Value );
		float textHeight = text.Style.CalcHeight( content, text.getAbsoluteRectNonScaled().width );

		// The layout is redone only when the wrapped text height changes, not on every keystroke.
		if( this.lastTextHeight != textHeight )
		{
			this.lastTextHeight = textHeight;
			this.RepositionContent();
		}
	}

	private void RepositionContent()
	{
		float contentHeight = 0f;
		float offsetY = 0f;
		float textHeight;

		textField.setY( offsetY );
		contentHeight += offsetY;

		GUIContent content = new GUIContent( textField.Value );
		textHeight = textField.Style.CalcHeight( content, textField.getAbsoluteRectNonScaled().width );
		textHeight += 18; // компенсируем первую строчку текста 
		textField.setHeight( textHeight );
		contentHeight += textHeight;

		// The scroll position moves by the same amount the area grows. For example, an area going
		// from 100 to 120 shifts the scroll from 0 to 20.
		float difference = contentHeight - this.scroll.areaHeight;
		this.scroll.areaHeight = contentHeight;
		this.scroll.setVerticalScrollPosition( this.scroll.scrollPosition.y + difference );

		int topMargin = 128;
		// When the layout container sits above y -30, the bottom margin becomes the on-screen
		// keyboard height; otherwise it is 128.
		int bottomMargin = this.iosLayoutContainer.getAbsoluteRectNonScaled().y > -30 ? 128 : Singleton<ui.iOSLayoutCorrector>.Instance.TouchScreenKeyboardHeight;
		this.messageContainer.setMargin( new RectOffset( 0, 0, topMargin, bottomMargin ) );

		float height = this.messageContainer.getAbsoluteRectNonScaled().height;
		// Adds 48 units of padding above and below the content. For example, content of 60 gives
		// 156, capped by the container's height after the margins.
		float windowHeight = 48 + contentHeight + 48;
		float messageHeight = Mathf.Min( windowHeight, height );

		this.message.setHeight( messageHeight );

		this.messageContainer.container.refreshRect();
	}

	private System.Collections.IEnumerator CheckIfKeyboardIsOut()
	{
		// Polls once a second while the popup is visible and redoes the layout whenever the layout
		// container's y changes.
		float lastContainerY = iosLayoutContainer.getAbsoluteRectNonScaled().y;
		while( true )
		{
			if( this.Visible )
			{
				float newContainerY = iosLayoutContainer.getAbsoluteRectNonScaled().y;
				bool hasContainerStateChangedContainerTop = !Mathf.Approximately( lastContainerY, newContainerY );
				if( hasContainerStateChangedContainerTop )
				{
					lastContainerY = newContainerY;
					this.RepositionContent();
				}
			}
			yield return new WaitForSeconds( 1 );
		}
	}
	/// <summary>
	/// The wrapped text height from the last layout, which OnMessageTextChanged compares against.
	/// </summary>
	private float lastTextHeight;
}
