/*
 * Shows the update prompt with Skip, Install and Later buttons and reports the choice through a
 * stored callback. Show sets the titles, stores the callback, sizes the message label to its text
 * and makes the box visible. Each button goes through FireCallback, which hides the box before
 * invoking the callback. Any screen state change hides the box without calling back, so no answer
 * is delivered for that prompt.
 */
using System;
using UnityEngine;
using aux;
using application.logic;
using ui.common;
using ui.screens.gallery.mvc;

[RequireComponent(typeof(ui.common.TransparencyAnimation))]
[RequireComponent(typeof(ui.common.Area))]
public class UpdaterMessageBox : MonoBehaviour
{	
	public enum Answer
	{
		Skip,
		Install,
		Later
	}
	
	# region UI 
	
	[SerializeField]
	ui.common.Element  title;

	[SerializeField]
	ui.common.Element messageLabel;
	
	[SerializeField]
	iGUI.iGUIElement messageWindowContainer;
	
	[SerializeField]
	iGUI.iGUIElement messageContainer;
	
	[SerializeField]
	ui.iGUIScrollViewExtented scroll;
	
	[SerializeField]
	ui.common.Element skipButton;
	
	[SerializeField]
	ui.common.Element installButton;
	
	[SerializeField]
	ui.common.Element laterButton;

	[SerializeField]
    ui.common.Element icon;
	
	Action<Answer> callback;
	
	ui.common.Animatable transparencyAnimation;
	string _message;

	public bool Visible
	{
		get
		{
			return transparencyAnimation.Visible;
		}
		set
		{
			// The early return keeps repeated assignments from touching the ProjectsScreen element
			// again.
			if(Visible == value)
				return;
			
			// The ProjectsScreen element is marked passive while the box is shown, and the flag is
			// cleared when the box hides.
			Singleton<ProjectsScreen>.Instance.GetComponent<iGUI.iGUIElement>().passive = value;
			transparencyAnimation.Visible = value;
		}
	}
	# endregion

    protected void Awake()
	{
        transparencyAnimation = GetComponent<ui.common.Animatable>();
		
        skipButton.clickCallback += () => { FireCallback(Answer.Skip); };
        installButton.clickCallback += () => { FireCallback(Answer.Install); };
        laterButton.clickCallback += () => { FireCallback(Answer.Later); };
		Singleton<FeaturesController>.Instance.CurrentStateChanged += delegate(ScreensEnum from, ScreensEnum to)
		{
			Visible = false;
		};
	}
	
	void FireCallback(Answer ans)
	{
		// Hiding first lets a callback call Show again without having its result undone
		// afterwards.
		Visible = false;
		
		if(callback != null)
		{
			callback(ans);
		}
	}
	
	void Start()
	{
        var area = GetComponent<ui.common.Area>();
		area.clickCallback += () => { };
	}
	
	public void Show(System.Action<Answer> callback, string message)
	{
		title.Title = UserText.updater_UpdateAvailableShort;
		skipButton.Title = UserText.SkipUpdate;
		installButton.Title = UserText.InstallUpdate; 
		
		this.callback = callback;
		Message = message;
		Visible = true;

	}
	
	void OnClose()
	{
		Visible = false;
	}
	
	string Message
	{
		get
		{
			return _message;
		}
		set
		{
			// Showing the same text again skips the relayout.
			if(_message == value)
				return;
			
			_message = value;

            UpdateUI (_message);

			if(messageLabel != null)
            {
				messageLabel.Title = _message;
            }
		}
	}
	
	/// <summary>
	/// Measures the height the text needs at the label's current unscaled width and gives that
	/// height to both the scroll area and the label. It then refreshes the window container.
	/// </summary>
	void UpdateUI(string text)
	{
		var c = new GUIContent(text);
        // content
		var ow = messageLabel.getAbsoluteRectNonScaled().width;
		{
			var h = messageLabel.Style.CalcHeight(c, ow);
            scroll.areaHeight = h;
			messageLabel.setHeight(h);
			messageWindowContainer.refreshRect();
		}
	}
}
