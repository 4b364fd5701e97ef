/*
 * Edits proxy settings in a dialog and applies them through the static Web service. Show copies
 * Web.ProxySettings into the switch and text fields. OK either turns the proxy off or builds a new
 * ProxySetting from the fields and waits for Web.ApplyChangesAndCheck. While that check runs, the
 * busy indicator replaces the OK button and every input is made passive. OnRequestDone restores
 * both. The finish event is raised only after the proxy is turned off or the check reports
 * success.
 */
using System;
using System.Text.RegularExpressions;
using amazon.lib;
using iGUI;
using ui.common;
using ui.proxy;
using UnityEngine;
using static ralveto.Utils;

public class GUIProxySettings : MonoBehaviour
{
	[SerializeField]
	private iGUIContainer container;

	[SerializeField]
	private ToggleButton useProxySettingsButton;

	[SerializeField]
	private TextField proxyAddress;

	[SerializeField]
	private TextField port;

	[SerializeField]
	private TextField login;

	[SerializeField]
	private TextField password;

	[SerializeField]
	private Element indicator;

	[SerializeField]
	private Element errorMessage;

	[SerializeField]
	private Element okButton;

	/// <summary>
	/// Starts with an empty handler, so finish() can be raised without a null check.
	/// </summary>
	public event Action finish = () => { };

	private void Awake()
	{
		this.okButton.clickCallback += this.HandleOkCallback;
		this.useProxySettingsButton.clickCallback += this.HandleSwitchClick;
		this.useProxySettingsButton.CurrentStateChanged += this.HandleSwitchChanged;
		this.port.text.ShouldChangeValue += this.HandleShouldChangePortValue;
    }

    /// <summary>
    /// Filters port edits: an empty second argument or one made only of digits passes, so "8080" is
    /// accepted and "80a" is rejected.
    /// </summary>
    private bool HandleShouldChangePortValue(string arg1, string arg2)
    {
        if (string.IsNullOrEmpty(arg2)) return true;

        return Regex.IsMatch(arg2, @"^\d+$");
    }
	public void Show()
	{
		this.LoadSettings();
		this.container.enabled = true;
		this.ToggleIndicatorAndOk(true);
		this.errorMessage.enabled = false;
	}

	public void Hide()
	{
		this.container.enabled = false;
		this.ToggleIndicatorAndOk(true);
	}

	private void HandleSwitchClick()
	{
		// Switching on reloads the fields from the stored settings, so values left in them earlier
		// are replaced.
		this.useProxySettingsButton.Toggle();
		if (this.useProxySettingsButton.CurrentState == 1)
		{
			this.LoadTextFields();
		}
	}

	private void HandleSwitchChanged(int enableTextFields)
	{
		this.ToggleTextFields(enableTextFields == 1);
	}

	private void ToggleTextFields(bool enableTextFields)
	{
		this.proxyAddress.Toggle(enableTextFields);
		this.port.Toggle(enableTextFields);
		this.login.Toggle(enableTextFields);
		this.password.Toggle(enableTextFields);
	}

    /// <summary>
    /// Locks the switch, the inputs and their clear buttons while a proxy check is pending;
    /// OnRequestDone unlocks them.
    /// </summary>
    private void ToggleControlsPassive(bool bReadonly)
    {
        this.useProxySettingsButton.Passive = bReadonly;
        this.proxyAddress.text.readOnly = bReadonly;
        this.proxyAddress.clear.Passive = bReadonly;
        this.port.text.readOnly = bReadonly;
        this.port.clear.Passive = bReadonly;
        this.login.text.readOnly = bReadonly;
        this.login.clear.Passive = bReadonly;
        this.password.text.readOnly = bReadonly;
        this.password.clear.Passive = bReadonly;
    }
    
	private void HandleOkCallback()
	{
		this.errorMessage.enabled = false;

        if (DorviLin.ViewerMaster.instance != null)
        {
             // The uploader stop is requested with an empty callback, so the proxy change goes
             // ahead without waiting for it.
             DorviLin.ViewerMaster.instance.RequestUploaderStop(() => { });
        }

		if (this.useProxySettingsButton.CurrentState == 1)
		{
            this.ToggleIndicatorAndOk(false);
            ToggleControlsPassive(true);

            int port;
            // An empty or non-numeric port becomes 0 rather than failing; the field filter
            // normally allows only digits.
            if (!int.TryParse(this.port.text.Value, out port))
            {
                port = 0;
            }
            Web.ProxySettings = new ProxySetting
            {
                IsOn = (this.useProxySettingsButton.CurrentState == 1),  
                host = this.proxyAddress.text.Value, 
                port = port, 
                UserName = this.login.text.Value, 
                Password = this.password.text.Value
            };

            Web.ApplyChangesAndCheck(this.OnRequestDone);
		}
		else
		{
			// Turning the proxy off finishes the dialog whatever result comes back.
			Web.TurnProxyOff(res =>
            {
                finish();
            });
		}
	}
    
	/// <summary>
	/// The OK button and the busy indicator are shown in turn, never together.
	/// </summary>
	private void ToggleIndicatorAndOk(bool okVisible)
	{
		this.okButton.enabled = okVisible;
		this.indicator.enabled = !okVisible;
	}
    
    private void OnRequestDone(amazon.lib.Result result)
    {
        // Only Result.Ok counts as success; any other result keeps the dialog open and shows the
        // error element.
        bool ok = result == Result.Ok;

        this.ToggleIndicatorAndOk(true);
        this.ToggleControlsPassive(false);

        if (ok)
        {
            finish();
        }
        else
        {
            errorMessage.enabled = true;
        }
    }

	private void LoadSettings()
	{
		bool enableTextFields = Web.ProxySettings.IsOn;
		this.useProxySettingsButton.CurrentState = enableTextFields ? 1 : 0;
		this.LoadTextFields();
        ToggleTextFields(enableTextFields);
	}

	private void LoadTextFields()
	{
		this.proxyAddress.text.Value = StringOrEmpty(Web.ProxySettings.host);
		// A stored port of 0 shows as "0" rather than an empty field.
		this.port.text.Value = Web.ProxySettings.port.ToString();
		this.login.text.Value = StringOrEmpty(Web.ProxySettings.UserName);
		this.password.text.Value = StringOrEmpty(Web.ProxySettings.Password);
	}

	private string StringOrEmpty(string str)
	{
		return str ?? string.Empty;
	}
}
