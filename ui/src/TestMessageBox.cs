/*
 * Test harness for the message box: each of three buttons reads the text area, or an empty string
 * when none is assigned, and passes it to an information box, to Trace.Error, or to a confirmation
 * box whose answer is written back into the text area.
 */
using UnityEngine;

using aux;
using ui.common;

public class TestMessageBox : MonoBehaviour
{
	public Element infoButton;
	public Element errorButton;
	public Element confButton;
	public iGUI.iGUITextarea message;

    private void Start ()
	{
		// The truth test skips any button left unassigned, so each button can be wired
		// independently.
		if (infoButton)
		{
			infoButton.clickCallback += OnInfoButtonClick;
		}

		if (errorButton)
		{
			errorButton.clickCallback += OnErrorButtonClick;
		}

		if (confButton)
		{
			confButton.clickCallback += OnConfButtonClick;
		}
	}

	private void OnInfoButtonClick()
	{
		Debug.Log("Show Info");

		string messageText = string.Empty;
		if (message)
		{
			messageText = message.value;
		}

		Singleton<MessageBoxWindow>.Instance.ShowInformation(messageText);
	}

	private void OnErrorButtonClick()
	{
		Debug.Log("Show Error");

		string messageText = string.Empty;
		if (message)
		{
			messageText = message.value;
		}

		Trace.Error(messageText);
	}

	private void OnConfButtonClick()
	{
		Debug.Log("Show Conf");

		string messageText = string.Empty;
		if (message)
		{
			messageText = message.value;
		}

		Singleton<MessageBoxWindow>.Instance.ShowConfirmation(messageText, OnConfCallback);
	}

	/// <summary>
	/// The answer replaces the text area's contents with "True" or "False", so the next click shows
	/// that word.
	/// </summary>
	private void OnConfCallback(bool state)
	{
		if (message)
		{
			message.value = state.ToString();
		}
	}
}
