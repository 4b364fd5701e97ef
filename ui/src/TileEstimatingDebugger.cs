/*
 * Draws a debug overlay with immediate-mode GUI when the Debug flag is on and the sibling
 * TilesControllerImpl is enabled. Red markers show the four image corners and the centre, mapped
 * through the controller's coordinate helper. The mouse position is then converted to image
 * coordinates and back, with the result marked green and the raw mouse position yellow. It only
 * reads from the helper.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(TilesControllerImpl))]
public class TileEstimatingDebugger : MonoBehaviour {

  /// <summary>
  /// Serialized toggle that is off by default, so OnGUI returns at once until it is switched on in
  /// the inspector.
  /// </summary>
  [SerializeField] private bool Debug = false;
  private TilesControllerImpl tilesController;
  public Texture2D highlightTexture;
  public Texture2D targetTexture;
  /// <summary>
  /// Cached once in Start. RequireComponent guarantees that the controller exists on this
  /// GameObject.
  /// </summary>
  void Start() {
    tilesController = GetComponent<TilesControllerImpl>();
  }
  void OnGUI() {
    if (!Debug) {
      return;
    }
    if (tilesController == null) {
      return;
    }
    if (!tilesController.enabled) {
      return;
    }
    TiledImageCoordinateHelper tiledImageCoordinateHelper = tilesController.GetCoordinateHelper();

    if (tiledImageCoordinateHelper == null) {
      return;
    }
    // Full image size in image coordinates. It gives the corner positions and the x bound for the
    // mouse check below.
    Vector2 v2 = tiledImageCoordinateHelper.GetRealImageWidthHeight();
    float width = v2.x;
    float height = v2.y;

    // Each marker is a 10x10 rect with its top-left corner at the converted point, so it sits
    // beside the exact spot rather than centred on it.
    Vector2 vl = tiledImageCoordinateHelper.ConvertImageCoordsIntoScreenCoords(new Vector2(0, 0),false);
    Rect rl = new Rect(vl.x, vl.y, 10, 10);

    Vector2 vr = tiledImageCoordinateHelper.ConvertImageCoordsIntoScreenCoords(new Vector2(width, 0),false);
    Rect rr = new Rect(vr.x, vr.y, 10, 10);

    Vector2 vb = tiledImageCoordinateHelper.ConvertImageCoordsIntoScreenCoords(new Vector2(0, height),false);
    Rect rb = new Rect(vb.x, vb.y, 10, 10);
    

    Vector2 vt = tiledImageCoordinateHelper.ConvertImageCoordsIntoScreenCoords(new Vector2(width, height),false);
    Rect rt = new Rect(vt.x, vt.y, 10, 10);

    Vector2 vc = tiledImageCoordinateHelper.ConvertImageCoordsIntoScreenCoords(new Vector2(width*0.5f, height*0.5f),false);
    Rect rc = new Rect(vc.x, vc.y, 10, 10);

    GUI.color = Color.red;
    GUI.DrawTexture(rl, targetTexture, ScaleMode.ScaleToFit, true);
    GUI.DrawTexture(rr, targetTexture, ScaleMode.ScaleToFit, true);
    GUI.DrawTexture(rb, targetTexture, ScaleMode.ScaleToFit, true);
    GUI.DrawTexture(rt, targetTexture, ScaleMode.ScaleToFit, true);
    GUI.DrawTexture(rc, targetTexture, ScaleMode.ScaleToFit, true);

    Vector2 mouseP = GUIUtility.ScreenToGUIPoint(Input.mousePosition);

    // Flips y between the bottom-left origin of Input.mousePosition and the top-left GUI origin.
    mouseP.y = Screen.height - mouseP.y;
    // The result is treated as image coordinates: it is compared with the image width and
    // converted back with false below.
    Vector2 grabedPoint = tiledImageCoordinateHelper.ConvertImageCoordsIntoScreenCoords(mouseP, true);
    // Only x is bounded, so a pointer outside the image vertically still draws the green and
    // yellow markers.
    if (grabedPoint.x < 0 || grabedPoint.x > v2.x) {
      return;
    }
    GUI.color = Color.green;
    Vector2 gv = tiledImageCoordinateHelper.ConvertImageCoordsIntoScreenCoords(grabedPoint, false);
    Rect gr = new Rect(gv.x, gv.y, 10, 10);
    GUI.DrawTexture(gr, targetTexture, ScaleMode.ScaleToFit, true);


    GUI.color = Color.yellow;
    Rect tr = new Rect(mouseP.x, mouseP.y, 10, 10);
    GUI.DrawTexture(tr, targetTexture, ScaleMode.ScaleToFit, true);

  }
}
