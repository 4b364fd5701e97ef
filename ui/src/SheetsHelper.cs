/*
 * Maps positions between a drawing sheet and the 3D scene, and looks up sheet documents in the
 * loaded project. A viewport covers a sub-rectangle of the sheet outline. GetPortRect turns that
 * rectangle into 0..1 sheet UV, and a point inside it has its own 0..1 port UV. Every scene
 * conversion goes through GetViewportMatrix or its inverse, which combines the sheet document
 * transform with the viewport's crop-box transform, and coordinates are negated on both sides.
 * EstimateSheetPortFromCurentView builds a new viewport from the camera and the clipping plane,
 * then writes its frame through UpdateViewport. UpdateViewport strips the sheet transform so that
 * GetViewportMatrix later returns exactly the axes it was given.
 */
using ralveto.db;
using static vim.Marker;
using vim;
using ralveto;
using UnityEngine;
using System.Collections.Generic;
using Plane = UnityEngine.Plane;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
public static class SheetsHelper {
  /// <summary>
  /// Returns an empty list rather than null when no project is loaded, so callers can iterate the
  /// result directly.
  /// </summary>
  public static List<Project.Sheet> GetSheets() {
    var prj = LoadedProject.Instance;
    if (prj != null) {
      return prj.Prj4_GetListSheets();
    }
    return new List<Project.Sheet>();
  }

  /// <summary>
  /// Looks up by the struct's UUID first and falls back to its Guid.
  /// </summary>
  public static Project.Sheet GetSheetDoc(vim.Marker.Sheet sheetStruct) {
    return GetSheetDoc(sheetStruct.UUID, sheetStruct.Guid);
  }

  /// <summary>
  /// Passing one id as both arguments gives a single lookup, because the guid lookup is skipped
  /// when guid equals UUID.
  /// </summary>
  public static Project.Sheet GetSheetDocByUnknownId(string id) {
    return GetSheetDoc(id, id);
  }

  /// <summary>
  /// Tries UUID, then guid, and skips either one when it is null or empty. The guid lookup is also
  /// skipped when it equals UUID, so there are at most two project calls. Returns null when no
  /// project is loaded or neither id matches.
  /// </summary>
  public static Project.Sheet GetSheetDoc(string UUID, string guid) {
    var prj = LoadedProject.Instance;
    if (prj == null) {
      return null;
    }
    Project.Sheet res = null;
    if (res == null && !string.IsNullOrEmpty(UUID)) {
      res = prj.Prj4_GetSheet(UUID, null);
    }
    if (res == null && !string.IsNullOrEmpty(guid) && guid != UUID) {
      res = prj.Prj4_GetSheet(guid, null);
    }
    return res;
  }

  /// <summary>
  /// Does a single lookup by UUID with no guid fallback, and returns null when no project is
  /// loaded.
  /// </summary>
  public static Project.Sheet GetSheetDocByUUID(string UUID) {
    var prj = LoadedProject.Instance;
    if (prj == null) {
      return null;
    }
    return prj.Prj4_GetSheet(UUID, null);
  }

  /// <summary>
  /// Searches linearly by Id and returns the first match. Returns null for a null sheet, an empty
  /// id, a missing or empty viewport list, or no match.
  /// </summary>
  public static SViewPort GetViewPort(this SSheet sheet, string portId) {
    if (sheet == null || string.IsNullOrEmpty(portId)) {
      return null;
    }
    if (sheet.viewPorts == null || sheet.viewPorts.Count == 0) {
      return null;
    }
    for (var i = 0; i < sheet.viewPorts.Count; i++) {
      var p = sheet.viewPorts[i];
      if (p.Id == portId) {
        return p;
      }
    }
    return null;
  }

  /// <summary>
  /// Outline width and height in outline units, with (1,1) when the sheet has no outline.
  /// </summary>
  public static Vector2 GetSheetSize(SSheet sheet) {
    if (sheet.outline == null) {
      return Vector2.one;
    }
    BoundingBox2 b = sheet.outline;
    return new Vector2((float)(b.maxPt.x - b.minPt.x), (float)(b.maxPt.y - b.minPt.y));
  }

  /// <summary>
  /// Normalizes the port box against the outline minimum and size. Example: outline (0,0)-(400,200)
  /// and port box (100,50)-(300,150) give Rect(0.25, 0.25, 0.5, 0.5).
  /// </summary>
  public static Rect GetPortRect(SSheet sheet, SViewPort port) {
    if (sheet.outline == null) {
      return new Rect(0, 0, 1, 1);
    }
    BoundingBox2 s = sheet.outline;
    Vector2 size = SheetsHelper.GetSheetSize(sheet);
    Rect portRect = new Rect((port.boxMin.x - (float)s.minPt.x) / size.x,
                             (port.boxMin.y - (float)s.minPt.y) / size.y,
                             (port.boxMax.x - port.boxMin.x) / size.x,
                             (port.boxMax.y - port.boxMin.y) / size.y);
    return portRect;
  }
  /// <summary>
  /// Rescales only x, by the sheet aspect divided by the aspect of actualExtents. Example: a
  /// 400x200 sheet (2) shown in 300x300 extents (1) turns x = 0.25 into 0.5, and width, y and
  /// height are unchanged.
  /// </summary>
  public static Rect GetFixedPortRect(SSheet sheet, SViewPort port, Vector2 actualExtents) {
    var res = SheetsHelper.GetPortRect(sheet, port);
    Vector2 size = SheetsHelper.GetSheetSize(sheet);
    var ratio = actualExtents.x / actualExtents.y;
    var sheetRatio = size.x / size.y;
    res.x *= sheetRatio/ratio;
    return res;
  }
  /// <summary>
  /// Returns the extents with x and y swapped when sheetDoc.Rotation % 2 equals 1, otherwise
  /// returns them as they are.
  /// </summary>
  public static Vector2 GetRotatedExtent(this VectorDocumentPageDesc pageDesc,Project.Sheet sheetDoc) {
    return sheetDoc.Rotation % 2 == 1 ? 
      new Vector2(pageDesc.extents.y, pageDesc.extents.x) : 
      pageDesc.extents;
  }
  /// <summary>
  /// Result of TransformSheetPosition2Scene: the hit viewport's id, the UV inside it, the scene
  /// point and the view direction.
  /// </summary>
  public class Transfrom2SceneData {
    public string portId;
    public Vector2 portUV;
    public Vector3 scenePos;
    public Vector3 viewDir;
  }
  /// <summary>
  /// Used by Belongs2PortData. A floor-plan point counts only when its height h lies strictly
  /// between underFloor and floorHeight, and it is ranked by its distance from the middle of that
  /// band. Other views accept points closer than thresholdDist to the view plane.
  /// </summary>
  private const float floorHeight = 8.858268f;
  private const float underFloor = -1.640420f;
  private const float thresholdDist = 5.577428f;
  /// <summary>
  /// pos is in 0..1 sheet UV, the same space as GetPortRect. The first viewport in list order whose
  /// rectangle contains pos wins. Returns false, leaving data at its defaults, when there is no
  /// sheet, no outline or no containing port.
  /// </summary>
  public static bool TransformSheetPosition2Scene(Project.Sheet sheetDoc,Vector2 pos, out Transfrom2SceneData data) {

    data = new Transfrom2SceneData();
    SSheet sheet = sheetDoc.sheet;
    if (sheet == null) {
      return false;
    }
    if (sheet.outline == null) {
      return false;
    }

    foreach (var p in sheet.viewPorts) {
      var portRect = SheetsHelper.GetPortRect(sheet, p);
      if (portRect.Contains(pos)) {
        data.portId = p.Id;
        // Converts sheet UV to port UV. Example: port rect (0.25, 0.25, 0.5, 0.5) and pos (0.5,
        // 0.5) give uv (0.5, 0.5).
        var uv =new Vector2((pos.x - portRect.x) / portRect.width, (pos.y - portRect.y) / portRect.height);
        data.portUV = uv;
        data.scenePos = SheetsHelper.ConvertPortPos2Scene(sheetDoc, p, uv);
        var mtx = GetViewportMatrix(sheetDoc, p);
        data.viewDir = -mtx.GetColumn(1);
        return true;
      }
    }
    return false;
  }
  /// <summary>
  /// The centre comes from the crop box x and z midpoints, and the half-size from the port box in
  /// sheet units. Both are multiplied by the scale, which is 100 when cropBoxScale is 0. Example:
  /// with scale 100, crop x 0..2 and z 0..4, and a 0.1x0.2 port box, the centre is (100, 200) and
  /// the half-size (5, 10), so Vmin is (95, 190) and Vmax is (105, 210).
  /// </summary>
  public static void GetSheetMinMax(SViewPort port, out Vector2 Vmin, out Vector2 Vmax) {
    float scale = port.cropBoxScale == 0.0f ? 100.0f : port.cropBoxScale;
    var center = 0.5f * scale * new Vector2((float)port.cropBox.minPt.x + (float)port.cropBox.maxPt.x,
      (float)port.cropBox.minPt.z + (float)port.cropBox.maxPt.z);

    var size = 0.5f * scale * new Vector2((port.boxMax.x - port.boxMin.x), (port.boxMax.y - port.boxMin.y));

    Vmin = center - size;
    Vmax = center + size;
  }

  /// <summary>
  /// Full port size in model units, using the same fallback scale as GetSheetMinMax.
  /// </summary>
  public static void GetViewportSize(SViewPort port, out Vector2 size) {
    float scale = port.cropBoxScale == 0.0f ? 100.0f : port.cropBoxScale;
    size = scale * new Vector2((port.boxMax.x - port.boxMin.x), (port.boxMax.y - port.boxMin.y));
  }

  /// <summary>
  /// Interpolates the UV inside [Vmin, Vmax], negates x and z, and maps the point from the port
  /// frame's y = 0 plane into the scene. ProjectOnViewport and Belongs2PortData negate after
  /// inverting, so the two directions round-trip.
  /// </summary>
  public static Vector3 ConvertPortPos2Scene(Project.Sheet sheetDoc, SViewPort port, Vector2 portUV) {
    Vector2 Vmin, Vmax;
    GetSheetMinMax(port, out Vmin, out Vmax);
    double x = ((double)portUV.x * (Vmax.x - Vmin.x)) + Vmin.x;
    double z = ((double)portUV.y * (Vmax.y - Vmin.y)) + Vmin.y;

    x = -x;
    z = -z;

    Matrix4x4 mtx = GetViewportMatrix(sheetDoc, port);
    return mtx.MultiplyPoint(new Vector3((float)x, 0.0f, (float)z));
  }
  /// <summary>
  /// Negated second column of the port matrix. UpdateViewport stores negated axes, so this recovers
  /// the forward given to SetPortFromTransform.
  /// </summary>
  public static Vector3 GetPortViewDir(Project.Sheet sheetDoc, SViewPort port) {
    Matrix4x4 mtx = GetViewportMatrix(sheetDoc, port);
    return -mtx.GetColumn(1);
  }
  /// <summary>
  /// Negated third column, which recovers the up vector given to SetPortFromTransform.
  /// </summary>
  public static Vector3 GetPortUp(Project.Sheet sheetDoc, SViewPort port) {
    Matrix4x4 mtx = GetViewportMatrix(sheetDoc, port);
    return -mtx.GetColumn(2);
  }
  /// <summary>
  /// Places tr at the port frame origin and orients it along the port view direction, using the
  /// port up vector.
  /// </summary>
  public static void SetTransformFromPort(Project.Sheet sheetDoc, SViewPort port, Transform tr) {
    var mtx = GetViewportMatrix(sheetDoc, port);
    tr.position = mtx.MultiplyPoint(Vector3.zero);
    var forward = -((Vector3)mtx.GetColumn(1));
    var up = -((Vector3)mtx.GetColumn(2));
    tr.rotation = Quaternion.LookRotation(forward, up);
  }

  /// <summary>
  /// portUV is where the new port sits on the sheet in 0..1 units, and outline is the sheet outline
  /// rectangle. The port x axis is the camera right vector projected onto the clipping plane, and
  /// the y axis is the cross product of x with the plane normal. The centre and the scale come from
  /// where the camera looks at the plane.
  /// </summary>
  public static SViewPort EstimateSheetPortFromCurentView(Project.Sheet sheetDoc, Rect portUV, Rect outline) {
    SViewPort portout;
    Transform cam = aux.UnityHelpers.CameraTransform;

    Plane clipPlane = SceneBuilder2.Instance.ClippingPlane;
    Vector3 normal = -clipPlane.normal; // Note : plane.normal is pointing upward, and ray direct also upward. We inver direction here. It won't hert us further
    Vector3 xPort;
    xPort = cam.right - clipPlane.normal * Vector3.Dot(clipPlane.normal, cam.right);
    xPort = xPort.normalized;
    float floorAlignThreashold = 0.9f;
    // Snapping happens only when xPort is horizontal and the plane is almost horizontal. A
    // component above 0.9 snaps the axis to plus or minus world X or Z, keeping its sign. Example:
    // (0.95, 0, 0.31) becomes (1, 0, 0).
    if (Mathf.Abs(xPort.y) < 1e-06f && Mathf.Abs(normal.y) > 0.9999f) {
      if (Mathf.Abs(xPort.x) > floorAlignThreashold) {
        xPort = new Vector3(1, 0, 0) * Mathf.Sign(xPort.x);
      } else if (Mathf.Abs(xPort.z) > floorAlignThreashold) {
        xPort = new Vector3(0, 0, 1) * Mathf.Sign(xPort.z);
      }
    }
    Vector3 yPort;
    yPort = Vector3.Cross(xPort, clipPlane.normal);
    yPort = yPort.normalized;
    float cameraToPlaneDistance = clipPlane.GetDistanceToPoint(cam.position);
    Vector3 centerCameraProj = cam.position - clipPlane.normal * cameraToPlaneDistance;
    Vector3 centerPortPos = Vector3.zero;

    float scale = 100.0f;
    bool hitPlane = false;

    // Raycast from camera center
    {
      float raycastDistance;
      var ray = new Ray(cam.position, cam.forward);
      if (clipPlane.Raycast(ray, out raycastDistance)) {
        float wideFov = 60;
        // Perpendicular distance divided by the distance along the ray is the cosine of the angle
        // between the ray and the normal. Example: a camera 10 units off the plane that hits it at
        // 12 gives 0.83, which is above cos 60° = 0.5, so the hit is used and the scale is 12.
        float cosAngle = Mathf.Abs(cameraToPlaneDistance) / raycastDistance;

        if (cosAngle > Mathf.Cos(wideFov * Mathf.Deg2Rad)) {
          scale = raycastDistance;
          centerPortPos = ray.origin + raycastDistance * ray.direction;
          hitPlane = true;
        } else {
          // For a glancing view, a substitute ray is cast 60 degrees from the plane normal toward
          // the camera's heading on the plane.
          Vector3 camForwardOnPlane = cam.forward - clipPlane.normal * Vector3.Dot(clipPlane.normal, cam.forward);
          camForwardOnPlane = camForwardOnPlane.normalized;
          Vector3 projectedForward = Mathf.Tan(wideFov * Mathf.Deg2Rad) * camForwardOnPlane - clipPlane.normal;
          var projectedRay = new Ray(cam.position, projectedForward);
          float pd;
          if (clipPlane.Raycast(projectedRay, out pd)) {
            scale = pd;
            centerPortPos = projectedRay.origin + pd * projectedRay.direction;
            hitPlane = true;
          } else {
            //bad case, workaround
            Debug.LogError("MISTAKE");
          }
        }
      }
    }
    // When no ray hits the plane, the perpendicular distance is the scale and the camera's
    // projection onto the plane is the centre.
    if (!hitPlane) {
      scale = Mathf.Abs(cameraToPlaneDistance);
      centerPortPos = centerCameraProj;
    }

    scale *= 1.6f;

    //adujst scale depending on port size
    float dd = Mathf.Max(outline.width * portUV.width, outline.height * portUV.height);
    scale /= dd;

    
    Vector3 xAxis = scale * outline.width * xPort;
    Vector3 yAxis = scale * outline.height * yPort;
    // This is the scene point for the sheet UV origin, chosen so that the centre of the port
    // rectangle falls on centerPortPos.
    Vector3 originOfPort = centerPortPos - (portUV.x * xAxis + portUV.y * yAxis) - 0.5f * (portUV.width * xAxis + portUV.height * yAxis); 

    SetPortFromTransform(sheetDoc, originOfPort, xPort, normal, yPort, scale, out portout, outline, portUV);

    return portout;
  }
  private static Vector3 ProjectOnPlane(Plane plane, Vector3 vector) {
    return vector - plane.normal * Vector3.Dot(plane.normal, vector);
  }
  /// <summary>
  /// Scales portUV into outline units. The rectangle relative to the outline minimum goes into the
  /// crop box x and z, and the same rectangle offset by outline.x and outline.y goes into boxMin
  /// and boxMax. Example: outline (10, 20, 400, 200) and portUV (0.25, 0.5, 0.5, 0.25) give a crop
  /// box of (100, 0, 100)-(300, 0, 150) and a box of (110, 120)-(310, 170). Each call creates a new
  /// random Id.
  /// </summary>
  public static void SetPortFromTransform(Project.Sheet sheetDoc, Vector3 origin, Vector3 right, Vector3 forward, Vector3 up, float scale, out SViewPort port, Rect outline, Rect portUV) {
    portUV.width *= outline.width;
    portUV.x     *= outline.width;
    portUV.height*= outline.height;
    portUV.y     *= outline.height;

    var minSheet = new Vector3(portUV.xMin, 0, portUV.yMin);
    var maxSheet = new Vector3(portUV.xMax, 0, portUV.yMax);

    portUV.x     += outline.x;
    portUV.y     += outline.y;
    var minOutline = new Vector3(portUV.xMin, portUV.yMin, 0);
    var maxOutline = new Vector3(portUV.xMax, portUV.yMax, 0);

    port = new SViewPort();
    port.Id = System.Guid.NewGuid().ToString("N");
    port.cropBoxScale = scale;
    port.boxMin = aux.TypeHelper.ToVimVector3(minOutline);
    port.boxMax = aux.TypeHelper.ToVimVector3(maxOutline);
    port.cropBox = new vim.BoundingBoxXYZ();
    port.cropBox.minPt = aux.TypeHelper.ToVimVector3d(minSheet);
    port.cropBox.maxPt = aux.TypeHelper.ToVimVector3d(maxSheet);
    // The transform object has to exist before UpdateViewport writes its four vectors into it.
    port.cropBox.transform = new vim.Transform_d();
    // The axes are passed negated because GetPortViewDir, GetPortUp and the scene conversions
    // negate them back.
    UpdateViewport(sheetDoc, port, -right, -forward, -up, origin);
  }
  /// <summary>
  /// Tests every viewport, or only desiredPort when one is given, and keeps the hit with the
  /// smallest dist. Returns false when there is no sheet, no outline or no hit.
  /// </summary>
  public static bool TransformScenePosition2Sheet(Project.Sheet sheetDoc, Vector3 scenePos, out Vector2 pos, SViewPort desiredPort = null) {
    pos = new Vector2();
    if (sheetDoc.sheet == null) {
      return false;
    }
    SSheet sheet = sheetDoc.sheet;
    if (sheet.outline == null) {
      return false;
    }

    List<SViewPort> viewports = desiredPort == null ? sheet.viewPorts : new List<SViewPort> {desiredPort};

    var hits = new List<PortSort>();

    foreach (var p in viewports) {
      var data = Belongs2PortData(sheetDoc, scenePos, p);
      if (data != null) {
        hits.Add(data);
      }
    }
    if (hits.Count > 0) {
      hits.Sort((x,y) => x.dist.CompareTo(y.dist));
      var h = hits[0];
      var port = h.viewport;
      pos = TransformPortUV2SheetUV(sheet,port,h.portUV);
      return true;
    }
    return false;
  }
  /// <summary>
  /// Reverses the sheet-to-port UV step of TransformSheetPosition2Scene. Example: port rect (0.25,
  /// 0.25, 0.5, 0.5) and uv (0.5, 0.5) give (0.5, 0.5).
  /// </summary>
  public static Vector2 TransformPortUV2SheetUV(SSheet sheet,SViewPort viewport, Vector2 portUV) {
    Rect sheetPortRect = SheetsHelper.GetPortRect(sheet,viewport);

    return new Vector2(portUV.x * sheetPortRect.width + sheetPortRect.x, portUV.y * sheetPortRect.height + sheetPortRect.y);
  }
  private class PortSort {
    public SViewPort viewport;
    public Vector2 portUV;
    public float dist;
  }
  /// <summary>
  /// Moves the scene point into the port frame and negates it to match ConvertPortPos2Scene. The
  /// port counts as a floor plan when row 1 of the matrix has zero x and z. Returns null when the
  /// point falls outside the depth band or outside the unit UV square, otherwise its UV and a
  /// ranking distance.
  /// </summary>
  private static PortSort Belongs2PortData(Project.Sheet sheetDoc, Vector3 scenePos, SViewPort port) {
    if (port.cropBox == null) {
      return null;
    }
    var mtx = GetViewportMatrix(sheetDoc, port);

    Matrix4x4 inverse = mtx.inverse;
    var bbPos = inverse.MultiplyPoint(scenePos);
    bbPos = -bbPos;
    float dist = -1.0f;

    var normal = (Vector3)mtx.GetRow(1);

    // Height above the port plane, with its sign set by whether the normal's y points up or down.
    var h = -bbPos.y * Mathf.Sign(normal.y);

    bool isFloorPlan = (normal.x == 0.0f && normal.z == 0.0f);
    if (isFloorPlan) {
      if (h < floorHeight && h > underFloor) {
        dist = Mathf.Abs(0.5f * (floorHeight + underFloor) - h);
      } else {
        return null;
      }
    } else {
      if (Mathf.Abs(bbPos.y) < thresholdDist) {
        dist = Mathf.Abs(h);
      } else {
        return null;
      }
    }
    Vector2 Vmin, Vmax;
    GetSheetMinMax(port, out Vmin, out Vmax);

    Vector2 portUV = Vector2.zero;
    portUV.x = (bbPos.x - Vmin.x) / (Vmax.x - Vmin.x);
    portUV.y = (bbPos.z - Vmin.y) / (Vmax.y - Vmin.y);

    // Both edges are inclusive, so a UV of exactly 0 or 1 still counts.
    if (portUV.x < 0 || portUV.y < 0 || portUV.x > 1 || portUV.y > 1) {
      return null;
    }

    var res = new PortSort();
    res.viewport = port;
    res.dist = dist;
    res.portUV = portUV;
    return res;
  }

  /**
   *  Convert scenePosition to position on viewport (0:1)
   *  return false if not on viewport
   */
  public static bool ProjectOnViewport(Project.Sheet sheetDoc,Vector3 scenePos, SViewPort port, out Vector2 uv) {
    uv = Vector2.zero;
    if (port.cropBox == null) {
      return false;
    }
    var mtx = GetViewportMatrix(sheetDoc, port);

    Matrix4x4 inverse = mtx.inverse;
    var bbPos = inverse.MultiplyPoint(scenePos);
    // The negation undoes the one applied in ConvertPortPos2Scene.
    bbPos = -bbPos;

    Vector2 Vmin, Vmax;
    GetSheetMinMax(port, out Vmin, out Vmax);

    uv.x = (bbPos.x - Vmin.x) / (Vmax.x - Vmin.x);
    uv.y = (bbPos.z - Vmin.y) / (Vmax.y - Vmin.y);

    if (uv.x < 0 || uv.y < 0 || uv.x > 1 || uv.y > 1) {
      return false;
    }
    return true;
  }

  /// <summary>
  /// Both matrices start all zero. The basis and origin columns get w = 0, so setting m33 = 1 makes
  /// them affine. Requires port.cropBox and its transform to be set. The result maps port-frame
  /// points into the scene.
  /// </summary>
  public static Matrix4x4 GetViewportMatrix(Project.Sheet sheetDoc, SViewPort port) {
    vim.Transform_d pxf = port.cropBox.transform;
    var portMtx = new Matrix4x4();
    portMtx.SetColumn(0, convert(pxf.BasisX));
    portMtx.SetColumn(1, convert(pxf.BasisY));
    portMtx.SetColumn(2, convert(pxf.BasisZ));
    portMtx.SetColumn(3, convert(pxf.Orig));
    portMtx.m33 = 1.0f;

    vim.Transform_d xf = sheetDoc.transform;
    var mtx = new Matrix4x4();
    mtx.SetColumn(0, convert(xf.BasisX));
    mtx.SetColumn(1, convert(xf.BasisY));
    mtx.SetColumn(2, convert(xf.BasisZ));
    mtx.SetColumn(3, convert(xf.Orig));
    mtx.m33 = 1.0f;

    portMtx = mtx * portMtx;
    return portMtx;
  }

  /// <summary>
  /// Stores the inverse sheet matrix times the given frame in the crop box, so GetViewportMatrix
  /// afterwards returns exactly (x, y, z, orig). port.cropBox.transform must already exist.
  /// </summary>
  public static void UpdateViewport(Project.Sheet sheetDoc, SViewPort port,Vector3 x,Vector3 y,Vector3 z,Vector3 orig) {
    var mtx = new Matrix4x4();
    mtx.SetColumn(0, x);
    mtx.SetColumn(1, y);
    mtx.SetColumn(2, z);
    mtx.SetColumn(3, orig);
    mtx.m33 = 1.0f;

    vim.Transform_d xf = sheetDoc.transform;
    var smtx = new Matrix4x4();
    smtx.SetColumn(0, convert(xf.BasisX));
    smtx.SetColumn(1, convert(xf.BasisY));
    smtx.SetColumn(2, convert(xf.BasisZ));
    smtx.SetColumn(3, convert(xf.Orig));
    smtx.m33 = 1.0f;

    mtx = smtx.inverse * mtx;

    port.cropBox.transform.BasisX = aux.TypeHelper.ToVimVector3d(mtx.GetColumn(0));
    port.cropBox.transform.BasisY = aux.TypeHelper.ToVimVector3d(mtx.GetColumn(1));
    port.cropBox.transform.BasisZ = aux.TypeHelper.ToVimVector3d(mtx.GetColumn(2));
    port.cropBox.transform.Orig   = aux.TypeHelper.ToVimVector3d(mtx.GetColumn(3));
  }
  /// <summary>
  /// Narrows doubles to floats, so large coordinates lose precision.
  /// </summary>
  public static Vector3 convert(Vector3d v) {
    return new Vector3((float)v.x, (float)v.y, (float)v.z);
  }
}
