/*
 * Sets up the About screen. The close button reverts the features controller's state, and the
 * connection-rights text and the logo (enterprise or standard, chosen by server mode) are filled
 * in. The standalone group is shown only on Windows and macOS, and the check-for-updates element
 * only on Windows builds that are not consolidated binaries. The window minimizes whenever another
 * screen becomes current, except for message and modal boxes.
 */
using iGUI;
using UnityEngine;
using application.logic;
using ui.common;
using settings;
using aux;


public class AboutWindow : ui.common.Screen
{
    [SerializeField]
    private Element closeButton = null;

    [SerializeField]
    private Area standalongGroup = null;

    [SerializeField]
    private Element connectionRights = null;

    [SerializeField]
    private Element checkForUpdatesElement = null;

    [SerializeField]
    private iGUIImage aboutLogo = null;

    [SerializeField]
    private Texture2D logoTexture = null;

    [SerializeField]
    private Texture2D logoTextureEnterprise = null;

    protected override void Start()
    {
        base.Start();

        // Only the close button is optional; the other serialized fields are used without a null
        // check.
        if (closeButton)
        {
            closeButton.clickCallback += () => Singleton<FeaturesController>.Instance.RevertState();
        }

        connectionRights.Title = UserText.ConnectionRights;

        aboutLogo.image = config.StartupSettings.ServerMode == ServerModeEnum.Enterprise ?
                                        logoTextureEnterprise : logoTexture;

        var isWindows = Application.platform == RuntimePlatform.WindowsPlayer ||
                    Application.platform == RuntimePlatform.WindowsEditor;

        var isMac = Application.platform == RuntimePlatform.OSXPlayer ||
                    Application.platform == RuntimePlatform.OSXEditor;

        standalongGroup.setEnabled(isWindows || isMac);
        checkForUpdatesElement.setEnabled(!config.StartupSettings.IsBinaryConsolidated && isWindows);

        checkForUpdatesElement.clickCallback += HandleCheckForUpdatesClick;
    }

    private void HandleCheckForUpdatesClick()
    {
        // The update check is skipped when running in the editor.
        if (!Application.isEditor)
        {
            Singleton<Updater>.Instance.StartTestFotUpdate(false, true);
        }
    }

    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        // Message and modal boxes open on top of this screen, so the window keeps its current
        // minimized state.
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
            return;

        Minimized = to != ScreensEnum.ABOUT_SCREEN;
    }
}
