/*
 * A singleton modal message box with information, error and confirmation modes. Each Show method
 * first switches FeaturesController to MEASSAGE_BOX and gives up if the switch fails and the box
 * is not already current. It then stores the callback and the message and makes the window
 * visible. Layout is rebuilt in Refresh when the animation holder is enabled, or directly when the
 * box is already visible. OK and Cancel hide the box, which reverts the feature state, and then
 * call the callback with true or false. If the state leaves MEASSAGE_BOX some other way, the box
 * also hides.
 */
using UnityEngine;
using System;
using ui.common;

[RequireComponent(typeof(TransparencyAnimation))]
[RequireComponent(typeof(Area))]
public class MessageBoxWindow : MonoBehaviour {
    public static MessageBoxWindow Instance { get { return aux.Singleton<MessageBoxWindow>.Instance; } }
    #region Subtypes
    private enum MessageBoxState { none, information, error, confirmation };

    private delegate void Responce();

    /// <summary>
    /// Several names share values: Ok equals Continue and Cancel equals Abort.
    /// </summary>
    public enum UserDecisionEnum { None = -1, Ok = 0, Cancel = 1, Abort = 1, Continue = 0, Terminate = 2, Decision3 = 3, Decision4 = 4 }
    #endregion

    #region Inspector
    [SerializeField]
    private Element title;
    [SerializeField]
    private Element messageLabel;
    [SerializeField]
    private iGUI.iGUIElement messageWindowContainer;
    [SerializeField]
    private iGUI.iGUIElement messageContainer;
    [SerializeField]
    private Element okButton;
    [SerializeField]
    private Element cancelButton;
    [SerializeField]
    private Element icon;
    [SerializeField]
    private Texture2D informationIcon;
    [SerializeField]
    private Texture2D errorIcon;
    [SerializeField]
    private Texture2D confirmationIcon;
    #endregion

    #region Properties
    public bool Visible {
        get {
            return transparencyAnimation.Visible;
        }
        set {
            // Setting the current value returns early, so the revert and the animation run only on
            // a real change.
            if (Visible == value)
                return;
            // The feature state is reverted only while MEASSAGE_BOX is current, so hiding after
            // the state has already moved on does not revert a second time.
            if (!value) {
                if (aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.MEASSAGE_BOX) {
                    aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();
                }
            }
            transparencyAnimation.Visible = value;
        }
    }

    private MessageBoxState state = MessageBoxState.none;

    private MessageBoxState State {
        get {
            return state;
        }
        set {
            if (state == value)
                return;
            state = value;
        }
    }

    #endregion


    #region UnityBehaviour
    protected void Awake() {
        transparencyAnimation = GetComponent<Animatable>();
        if (okButton != null) {
            okButton.clickCallback += okButtonCallBack;
        }
        if (cancelButton != null) {
            cancelButton.clickCallback += cancelButtonCallBack;
        }
        Area box = GetComponent<Area>();
        box.clickCallback += () => { };
        // When the state leaves MEASSAGE_BOX for any reason, the box hides without calling the
        // stored callback.
        aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += (from, to) => {
            if (from != application.logic.ScreensEnum.MEASSAGE_BOX) {
                return;
            }
            Visible = false;
        };

        // Enabling the holder rebuilds the layout, which covers the first show. An already visible
        // box is refreshed in the Show methods instead.
        transparencyAnimation.Holder.enableCallback += e => {
            Refresh();
        };
    }

    private void Start() {
    }
    #endregion

    #region PublicInterface
    public void ShowInformation(string message, params object[] args) {
        Action<bool> _callback = null;
        ShowInformation(_callback, message, args);
    }

    public void ShowInformation(Action<bool> _callback, string message, params object[] args) {
        // The switch can fail when the box is already showing, and that case still goes on. A new
        // message then replaces the old one, and the old callback is never called.
        if (!aux.Singleton<application.logic.FeaturesController>.Instance.ChangeCurrentState(application.logic.ScreensEnum.MEASSAGE_BOX)
            && aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState != application.logic.ScreensEnum.MEASSAGE_BOX) {
            return;
        }
        okButton.Title = aux.UserText.OK;
        this.State = MessageBoxState.information;
        callback = _callback;
        // string.Format runs only when args are given, so braces in a message without args are
        // shown as written.
        Message = (args != null && args.Length > 0) ? string.Format(message, args) : message;
        // Visible = true below does nothing on a box that is already visible, so the new content
        // is refreshed here.
        if (Visible) Refresh();
        Visible = true;
    }

    public void ShowError(string message, params object[] args) {
        Action<bool> _callback = null;
        ShowError(_callback, message, args);
    }

    public void ShowError(Action<bool> _callback, string message, params object[] args) {
        if (!aux.Singleton<application.logic.FeaturesController>.Instance.ChangeCurrentState(application.logic.ScreensEnum.MEASSAGE_BOX)
            && aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState != application.logic.ScreensEnum.MEASSAGE_BOX) {
            return;
        }
        okButton.Title = aux.UserText.OK;
        this.State = MessageBoxState.error;
        callback = _callback;
        Message = (args != null && args.Length > 0) ? string.Format(message, args) : message;
        if (Visible) Refresh();
        Visible = true;
    }

    public void ShowConfirmation(string message, string titleOk, string titleCancel, Action<bool> _callback) {
        if (!aux.Singleton<application.logic.FeaturesController>.Instance.ChangeCurrentState(application.logic.ScreensEnum.MEASSAGE_BOX)
            && aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState != application.logic.ScreensEnum.MEASSAGE_BOX) {
            return;
        }
        // Only this mode sets the Cancel title, and RefreshElemenents enables Cancel only for
        // confirmation.
        this.State = MessageBoxState.confirmation;
        callback = _callback;
        Message = message;
        okButton.Title = titleOk;
        cancelButton.Title = titleCancel;
        if (Visible) Refresh();
        Visible = true;
    }

    public void ShowConfirmation(string message, Action<bool> _callback) {
        ShowConfirmation(message, aux.UserText.OK, aux.UserText.Cancel, _callback);
    }
    #endregion

    #region PrivateMethods
    private void okButtonCallBack() {
        // The box hides before the callback runs, so a callback can open a new message without
        // this close hiding it.
        Visible = false;

        if (callback != null) {
            callback(true);
        }
    }

    private void cancelButtonCallBack() {
        Visible = false;

        if (callback != null) {
            callback(false);
        }
    }


    private void OnClose() {
        Visible = false;
    }
    #endregion

    #region PrivateFields
    private Animatable transparencyAnimation;
    private Action<bool> callback = null;
    #endregion

    #region PrivateProperty
    public string Message { get; private set; }
    #endregion

    #region Impl
    private void Refresh() {
        RefreshElemenents();
        RefreshMessage(Message);
    }

    /// <summary>
    /// Confirmation puts OK at x 0 next to an enabled Cancel. Error and information center OK at
    /// 0.5 and disable Cancel. Any state other than confirmation or error, none included, gets the
    /// information look.
    /// </summary>
    private void RefreshElemenents() {
        if (State == MessageBoxState.confirmation) {
            title.Title = aux.UserText.ConfirmationTitle;
            icon.Style.normal.background = confirmationIcon;
            okButton.setX(0);
            cancelButton.setEnabled(true);
        } else if (State == MessageBoxState.error) {
            title.Title = aux.UserText.ErrorTitle;
            icon.Style.normal.background = errorIcon;
            okButton.setX(0.5f);
            cancelButton.setEnabled(false);
        } else {
            title.Title = aux.UserText.InfomationTitle;
            icon.Style.normal.background = informationIcon;
            okButton.setX(0.5f);
            cancelButton.setEnabled(false);
        }
    }

    private void RefreshMessage(string text) {
        if (messageLabel == null) return;

        messageLabel.Style.clipping = TextClipping.Overflow;

        // The text height is measured with Overflow clipping over the label's inner width, plus 2.
        // It is capped so the window stays at 512: with 98 kept for the controls, the message gets
        // at most 414.
        float messageWidth = messageLabel.rect.width - messageLabel.Style.padding.left - messageLabel.Style.padding.right;
        float requiredMessageHeight = iGUIHelper.CalculateHeight(new GUIContent(text), messageLabel.Style, messageWidth) + 2;
        float windowHeight = 512;
        int forControlsHeight = 98;
        requiredMessageHeight = Mathf.Min(requiredMessageHeight, windowHeight - forControlsHeight);

        // Clipping goes back to Clip, so text past the cap is cut off.
        messageLabel.Style.clipping = TextClipping.Clip;
        messageWindowContainer.setHeight(requiredMessageHeight + forControlsHeight);
        messageLabel.Title = text;
    }
    #endregion
}
