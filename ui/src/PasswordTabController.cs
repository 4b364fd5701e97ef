/*
 * Keeps the password tab's model, made of the old, new and confirm passwords plus one styled
 * status message, in private fields, and copies it into the UI in Refresh. Typing flows in through
 * value-change callbacks. Refresh is raised through OnModelWasChanged whenever the message is set,
 * when Caps Lock toggles, and when a password setter gets a value the element does not already
 * show. Save, or Enter in the confirm field while save is active, validates the fields and sends
 * the change with RevisionControl.UserEdit. Initialize must run before Refresh, since Refresh
 * reads the holder it stores.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using aux;
using amazon.lib;
using iGUI;
using ui.text;
using Screen = ui.screens.ProfileScreen;

[Serializable]
public sealed class PasswordTabController
{
    [SerializeField] private TextControl oldPassElement;
    [SerializeField] private TextControl newPassElement;
    [SerializeField] private ui.common.ToggleButton newPassIsCorrectElement;
    [SerializeField] private TextControl confirmPassElement;
    [SerializeField] private ui.common.ToggleButton confirmPassIsCorrectElement;
    [SerializeField] private ui.common.Area saveButton;
    [SerializeField] private ui.common.Element messageElement;

    private iGUIElement holder;
    private Action OnModelWasChanged;

    private string _oldPassword;
    private string _newPassword;
    private string _confirmPassword;

    /// <summary>
    /// Matches at least 8 characters that include a digit, an uppercase and a lowercase ASCII
    /// letter, with a first character that is not a period. Example: "Passw0rd" matches,
    /// "password1" fails for lack of an uppercase letter, and "Pa1" fails for length.
    /// </summary>
    private Regex passwordRestrictionRegex = new Regex(passwordRestrictionRegexPattern, RegexOptions.CultureInvariant);
    private const string passwordRestrictionRegexPattern = @"(?=^.{8,}$)(?=.*\d)(?![.\n])(?=.*[A-Z])(?=.*[a-z]).*$";

    [SerializeField] private FontStyle defaultMessageFontStyle = FontStyle.Normal;
    [SerializeField] private Color defaultMessageColor = Color.yellow;
    [SerializeField] private Color infoMessageColor = Color.gray;
    [SerializeField] private FontStyle infoMessageFontStyle = FontStyle.Italic;
    [SerializeField] private Color strongInfoMessageColor = Color.red;
    /// <summary>
    /// Text and style of the single status line. The message setters below change them together,
    /// and Refresh copies them into messageElement.
    /// </summary>
    private Color messageColor;
    private FontStyle messageFontStyle;
    private string messageSilence;

    private bool IsVisible { get { return holder.enabled; } }

    public void Refresh()
    {
        if (!IsVisible)
            return;

        oldPassElement.ValueSilent = OldPassword;
        newPassElement.ValueSilent = NewPassword;
        confirmPassElement.ValueSilent = ConfirmPassword;
        newPassIsCorrectElement.CurrentState = IsNewPasswordCorrect ? 1 : 0;
        confirmPassIsCorrectElement.CurrentState = IsConfirmPasswordCorrect ? 1 : 0;

        messageElement.Title = messageSilence;
        messageElement.LabelColor = messageColor;
        messageElement.Style.fontStyle = messageFontStyle;
        // The confirm field stays blocked until the new password passes the pattern, and saving is
        // blocked while offline.
        confirmPassElement.Blocked = !IsNewPasswordCorrect;
        saveButton.Blocked = !Web.LastConnected;
    }

    private string OldPassword
    {
        get { return _oldPassword; }

        // Equal values are ignored, and String.Compare counts two nulls as equal. The change is
        // announced only if the element shows something else, so typed text, which arrives as
        // el.Value, is stored without a Refresh, while a value set from code does refresh.
        // NewPassword and ConfirmPassword follow the same rule.
        set
        {
            if (String.Compare(_oldPassword, value) == 0)
                return;

            _oldPassword = value;

            if (_oldPassword != oldPassElement.Value && OnModelWasChanged != null) 
                OnModelWasChanged();
        }
    }

    private string NewPassword
    {
        get { return _newPassword; }

        set
        {
            if (String.Compare(_newPassword, value) == 0)
                return;

            _newPassword = value;

            if (_newPassword != newPassElement.Value && OnModelWasChanged != null) 
                OnModelWasChanged();
        }
    }

    private string ConfirmPassword
    {
        get { return _confirmPassword; }

        set
        {
            if (String.Compare(_confirmPassword, value) == 0)
                return;

            _confirmPassword = value;

            if (_confirmPassword != confirmPassElement.Value && OnModelWasChanged != null) 
                OnModelWasChanged();
        }
    }

    /// <summary>
    /// Writes the backing fields directly, so no change is announced. The fields clear on screen at
    /// the next Refresh; in SendRequestForPasswordSaving that comes from the InfoMessage set right
    /// after.
    /// </summary>
    public void Reset()
    {
        _oldPassword = string.Empty;
        _newPassword = string.Empty;
        _confirmPassword = string.Empty;
        messageSilence = string.Empty;
    }

    public void Initialize(iGUIElement _holder)
    {
        holder = _holder;

        // On leaving the new-password field, a red tip appears only if something was typed and it
        // fails the pattern. On entering the field, a gray tip shows while the value is empty or
        // invalid.
        newPassElement.unFocusCallback += value => StrongInfoMessage = !string.IsNullOrEmpty(NewPassword) && !IsNewPasswordCorrect ? UserText.userPasswordTipKey : string.Empty;
        newPassElement.focusCallback += value => InfoMessage = !IsNewPasswordCorrect ? UserText.userPasswordTipKey : string.Empty;

        oldPassElement.valueChangeCallback += el => OldPassword = el.Value;
        newPassElement.valueChangeCallback += el =>
        {
            NewPassword = el.Value;
            // Updates the tip on every edit, and the InfoMessage setter always announces, so each
            // keystroke here runs Refresh.
            InfoMessage = !IsNewPasswordCorrect ? UserText.userPasswordTipKey : string.Empty;
        };
        confirmPassElement.valueChangeCallback += el =>
        {
            ConfirmPassword = el.Value;
            confirmPassIsCorrectElement.CurrentState = IsConfirmPasswordCorrect ? 1 : 0;
        };
        confirmPassElement.enterKeyCallback += e =>
            {
                if (saveButton.Active)
                    ApplyChanges();
            };
        saveButton.clickCallback += ApplyChanges;

        // Set before Refresh is subscribed on the next line, so this first clear applies the
        // default style without refreshing the UI.
        ErrorMessage = string.Empty;
        OnModelWasChanged += Refresh;

        InputHelper.Instance.OnCapscLockStateWasChanged += Refresh;
    }

    private void ApplyChanges()
    {
        if (!AreInputFieldsFeeledCorrectly)
        {
            ShowUserTips();
        }
        else
        {
            SendRequestForPasswordSaving();
        }
    }

    /// <summary>
    /// Reports only the first blank or mismatched value, through Trace.Warning. ProfileScreen
    /// routes Trace warnings into this tab's ErrorMessage while it is open on a tab other than the
    /// profile.
    /// </summary>
    private void ShowUserTips()
    {
        if (TypeHelper.IsNullOrWhiteSpace(OldPassword))
        {
            Trace.Warning(UserText.pleaseEnterYourOldPassword);
        }
        else if (TypeHelper.IsNullOrWhiteSpace(NewPassword))
        {
            Trace.Warning(UserText.pleaseEnterYourNewPassword);
        }
        else if (!string.Equals(NewPassword, ConfirmPassword))
        {
            Trace.Warning(UserText.newPasswordAndPasswordConfirmationDontMatch);
        }
    }

    /// <summary>
    /// Sends only the old and new passwords, with the profile arguments null. On success the model
    /// is cleared and a gray "Password saved" note is shown. On a validation failure only the
    /// "password" entry is shown, so other keys give empty text; otherwise the server's info text
    /// is reported.
    /// </summary>
    private void SendRequestForPasswordSaving()
    {
        Dictionary<string, string> validations;
        ResultInfo res = amazon.lib.RevisionControl.UserEdit(OldPassword, NewPassword, null, null, null, null, out validations);

        if (res.res == Result.Success)
        {
            Reset();
            InfoMessage = UserText.GetLocalizedString("Password saved");
        }
        else if (validations != null && validations.Count > 0)
        {
            StringBuilder result = new StringBuilder();

            if (validations.ContainsKey("password"))
            {
                result.Append("Password: ");
                result.Append(validations["password"]);
            }

            Trace.Error(result.ToString());
        }
        else
        {
            Trace.Error(res.info);
        }
    }

    private bool IsNewPasswordCorrect
    {
        get { return !string.IsNullOrEmpty(NewPassword) && passwordRestrictionRegex.IsMatch(NewPassword); }
    }

    /// <summary>
    /// The new password must be non-blank, and the confirmation must equal it exactly, case
    /// included.
    /// </summary>
    private bool IsConfirmPasswordCorrect
    {
        get { return !TypeHelper.IsNullOrWhiteSpace(NewPassword) && NewPassword == ConfirmPassword; }
    }

    private bool AreInputFieldsFeeledCorrectly
    {
        get { return !TypeHelper.IsNullOrWhiteSpace(OldPassword) && IsNewPasswordCorrect && IsConfirmPasswordCorrect; }
    }

    /// <summary>
    /// Unlike the password setters, this announces every assignment, even of the same text.
    /// </summary>
    private string Message
    {
        get { return messageSilence; }
        set
        {
            messageSilence = value;

            if (OnModelWasChanged != null) 
                OnModelWasChanged();
        }
    }

    /// <summary>
    /// The three message setters differ only in the style they apply first: default yellow normal
    /// for errors, gray italic for info, and red italic for strong info.
    /// </summary>
    public string ErrorMessage
    {
        get { return Message; }
        set
        {
            messageColor = defaultMessageColor;
            messageFontStyle = defaultMessageFontStyle;
            Message = value;
        }
    }

    private string InfoMessage
    {
        get { return Message; }
        set
        {
            messageColor = infoMessageColor;
            messageFontStyle = infoMessageFontStyle;
            Message = value;
        }
    }

    private string StrongInfoMessage
    {
        get { return Message; }
        set
        {
            messageColor = strongInfoMessageColor;
            messageFontStyle = infoMessageFontStyle;
            Message = value;
        }
    }
}
