/*
 * When triggered, hands the last video preview id to the full-view video screen; a null or empty
 * id does nothing.
 */
using UnityEngine;
using iGUI;
using ui.screens.gallery.mvc;
using aux;

public class iGUIActionToVideoGallery : iGUIAction {

    public override void act(iGUIElement caller) {
        string lastVideoPreviewId = ProjectHelper.LastVideoPreviewId;
        if(string.IsNullOrEmpty(lastVideoPreviewId)) {
            return;
        }

        Singleton<VideoTrackFullViewScreen>.Instance.VisualizedModelId = lastVideoPreviewId;
    }
}
