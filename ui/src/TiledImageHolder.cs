/*
 * Receives drag and zoom gestures for the element it sits on and forwards them to the tiles
 * controller, dropping each gesture while gesturesEnabled is false. Pinch zoom is ignored outside
 * the holder's rectangle. It is scaled by screen width over the real image width at the current
 * mip, so the same finger motion gives a smaller step on a wider image. Button zoom skips that
 * normalization and asks the controller for an animated scale change.
 */
using System.Collections.Generic;
using iGUI;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

[RequireComponent(typeof (iGUIElement))]
public class TiledImageHolder : MonoBehaviour {
    public TilesControllerImpl tilesController;
    public List<iGUIElement> AreasToExcludeGestures;
    private iGUIElement holder;
    private bool gesturesEnabled = true;

    public void EnableGestures(bool state) {
        this.gesturesEnabled = state;
    }

    private void Start() {
        holder = GetComponent<iGUIElement>();

        // Appends the marker list, info, filter and chat elements of the GUIMarkers singleton
        // after any entries set in the inspector.
        GUIMarkers markers = aux.Singleton<GUIMarkers>.Instance;
        AreasToExcludeGestures.Add(markers.markersList.GetComponent<iGUIElement>());
        AreasToExcludeGestures.Add(markers.markerInfo.GetComponent<iGUIElement>());
        AreasToExcludeGestures.Add(markers.markerFilters.GetComponent<iGUIElement>());
        AreasToExcludeGestures.Add(markers.markerChat.GetComponent<iGUIElement>());

    }

    public void RefreshRect() {
        holder.refreshRect();
    }

    /// <summary>
    /// Сдвигает изображение по позиции относительно родителя.
    /// </summary>
    /// <param name="delta"></param>
    public void MoveBy(Vector2 delta) {
        if (!gesturesEnabled)
            return;

        tilesController.MoveTiles(delta);
    }

    public void EndMove() {
        if (!gesturesEnabled) return;
        tilesController.EndMovingTiles();
    }

    /// <summary>
    /// Зуммирует изображение на определённое значение относительно позиции на экране.
    /// </summary>
    /// <param name="toPosition">Позиция пальцев зума в абсолютных координатах.</param>
    public void ZoomBy(float delta, Vector2 toPosition) {
        if (!gesturesEnabled) return;

        if (!holder.rect.Contains(toPosition))
            return;

        //slow-motion zoom
        float scaling = delta / 1.4f;

        // Example: delta 0.7 gives 0.5; with screen width 1024 and real width 2048 this becomes
        // 0.25, and 0.5 is passed on.
        TiledImageCoordinateHelper helper = tilesController.GetCoordinateHelper();
        Vector2 realImageSize = helper.GetRealImageWidthHeight();
        scaling = (scaling * aux.UnityHelpers.ui3ScreenWidth) / realImageSize.x;

        //Zoom works too slow, have to multiply on 2
        tilesController.ZoomOn(scaling * 2, toPosition, false);
    }

    public void ZoomByFromButton(float delta, Vector2 toPosition) {
        if (!gesturesEnabled) return;
        // Zoom-in is boosted more than zoom-out: delta 0.1 reaches the controller as 0.8, and
        // delta -0.1 as -0.4.
        delta *= 2;
        if (delta > 0) {
            delta *= 2;
        }
        tilesController.ZoomOn(delta * 2, toPosition, true);
    }
}
