/*
 * Notification announcing a saved viewpoint. SetText formats the name into the label and stores it
 * as Value, so two viewpoint notifications with the same name count as equal. Clicking the action
 * opens the scene screen with the viewpoints panel before raising actionClicked. Clicking the
 * whole element only raises wholeElementClicked.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;
using ui.panel;
using application.logic;
using ui.screens;
using ui.text;
using aux;

public class NewViewPointNotification : BaseNotification {
	[SerializeField]
	private TextControl textLabel;
	[SerializeField]
	private TextControl secondTextLabel;
	[SerializeField]
	private Element goToViewpoint;
	[SerializeField]
	private Element wholeElem;

	public event Action actionClicked = delegate{};
	public event Action wholeElementClicked = delegate {};

	void Awake(){
		goToViewpoint.clickCallback += HandleClickCallback;
		wholeElem.clickCallback += delegate {
			wholeElementClicked();
		};

		Type = NotificationType.ViewPoints;
	}

	public void SetText(string name){

		this.textLabel.Value = String.Format (UserText.ViewPointSaved, name);
		this.Value = name;
	}

	void HandleClickCallback ()
	{
		Singleton<FeaturesController>.Instance.ChangeCurrentState (ScreensEnum.SCENE_SCREEN);

		Singleton<RightPanel>.Instance.Child = Singleton<ViewPointsPanel>.Instance;

		actionClicked ();
	}
}
