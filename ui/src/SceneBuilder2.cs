/*
 * Answers collision queries against the scene's collider instances, memory-maps the collider data
 * blobs for the native StreamVIM library, and holds the wider builder's state fields and native
 * entry points. A capsule or ray query runs in three steps: beginCollectTriangles takes
 * unloadCollidersMonitor and fills collectItems from the collider BVH.
 * NearestPointInTrianglesCollected or RaycastCollected then scans those items, first applying the
 * section-clipping planes. endCollectTriangles releases the monitor. FileMap_Begin opens one
 * stream per blob and calls FileMap_Map to hand each collider a pointer into the mapping, and
 * FileMap_End undoes both. DeltaTicks measures tick distances across wraparound.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Profiling;
using System.Runtime.InteropServices;
using TinyJSON;
using vim;
using ralveto;
using Vector3 = UnityEngine.Vector3;

#pragma warning disable 0618

public sealed partial class SceneBuilder2
{
    /// <summary>
    /// Reused buffer of collected colliders. Only the first collectItemsCount entries belong to the
    /// current query; entries past that are stale and the list never shrinks here.
    /// </summary>
    private List<ObjectColliderMem> collectItems = new List<ObjectColliderMem>();
    private int collectItemsCount = 0;
    private int collect_layerMask = 0;
    /// <summary>
    /// Delegate built once in the constructor, so each BVH query passes the same instance instead
    /// of allocating one.
    /// </summary>
    private QuantizedBvh.NodeOverlapCallback collectBvhProcess;

    private QuantizedBvh.NodeOverlapCallback collectBvhCallbackNearest;
    private QuantizedBvh.NodeOverlapCallback collectBvhCallbackRay;

    /// <summary>
    /// One FileMap per blob index, holding its plugin slot, open stream, mapped base pointer and
    /// the size needed to cover every collider stored in that blob.
    /// </summary>
    [NonSerialized]
    private Dictionary<int, FileMap> fileMap = new Dictionary<int, FileMap>();
    /// <summary>
    /// True only from a successful open in FileMap_Begin until FileMap_End. FileMap_Map and
    /// FileMap_End both return early while it is false.
    /// </summary>
    [NonSerialized]
    private bool fileMap_isUsed = false;

    private const float ZERO_TOLERANCE = 1e-6f;

    private Plane[] makePlanes_frustum = new Plane[6];
    private bool[] makePlanes_change = new bool[6];
    private List<Plane> makePlanes_res = new List<Plane>();

    private RayCast rayCast = new RayCast();

    private bool strategyIsSortMemory;
    private Strategy strategy_changes = Strategy.ALL_LODS;
    private Strategy strategy_thread_changes = Strategy.ALL_LODS;
    private object strategy_lock_mem = new object();
    /// <summary>
    /// Memory thresholds in MB units, ordered max 150 &gt; red 100 &gt; green 50 &gt; min 1.
    /// </summary>
    private long strategy_max_mem = 150 * MB;
    private long strategy_red_mem = 100 * MB;
    private long strategy_green_mem = 50 * MB;
    private long strategy_min_mem = 1 * MB;
    private long strategy_cur_mem = 0;
    private long strategy_cur_mem_textures = 0;
    private long strategy_cur_mem_lightmaps = 0;
    private long strategy_cur_mem_meshes = 0;
    private long strategy_cur_mem_colliders = 0;
    private int strategy_cur_mem_buf = 0;
    private long strategy_cur_check_mem = 0;
    private long strategy_cur_mem_texture_cache = 0;
    private long strategy_cur_mem_tiles_cache = 0;

	private int strategy_cur_tick;

	private int strategy_changes_tick = 1;

	private long strategy_avegare_mem;
    private long startegy_max_app_mem = 0;
    private int strategy_check_app_mem_tick = 0;
    private int strategy_check_app_update_counter;
    private int strategy_LowMemoryWarning_counter;

    private Transform _cameraTransform;

    private const string sunName = "Sun";

    string lightingType = String.Empty;
    private Material skyBoxMaterial = null;

    private System.Threading.Thread thread = null;
    private bool threadRun = false;

    private FixedSet<ObjectBaseMem> priorityList;
    private HashMapExt visibleMap;

    private QuantizedBvh bvhObjects;
    private QuantizedBvh bvhColliders;

    private QuantizedBvh.NodeOverlapCallback threadBvhProcessFrustum;
    private QuantizedBvh.NodeOverlapCallback threadBvhProcessColliderFrustum;

    private int thread_tick = 0;
    private int thread_minTick = 0;
    private int thread_last_delta_tick;
    private bool thread_cameraOrtho = false;
    private Vector3 thread_camPos = new Vector3(0, 0, 0);
    private float thread_maxDistance2 = 0;
    private float thread_lodBias2 = 0;

    Plane[] threadFrustumPlanesClip = null;

    /// <summary>
    /// These thread-side clip arrays hold six more planes than their env counterparts below: 7
    /// against 1, and 12 against 6.
    /// </summary>
    Plane[] threadFrustumPlanesClip1 = new Plane[7];
    Plane[] threadFrustumPlanesClip6 = new Plane[12];

    private const string StreamVIM = "StreamVIM";

    private string sharedFileName = null;
    private FileStream sharedFileStream = null;
    private Byte[] sharedLoadBuf = null;

	private vim.Storage _storage;

    /// <summary>
    /// Set by the constructor to the most recently created builder.
    /// </summary>
    private static SceneBuilder2 THIS;

	private readonly string vimRootName = "VIM";

	private vim.SceneDef sceneDef;

	private bool bMakeTextureReadOnly;

	private List<TextureMem> textures;
	private List<TextureMem> lightMaps;
	private List<MaterialMem> materials;
	private List<MeshMem> meshes;
	private List<ColliderMem> colliders;
	private List<ObjectMem> objectsList;
	private ralveto.Project.ViewerSceneProps sceneProps;
	private readonly Dictionary<ralveto.ShaderType, Material> highLightingMaterials = new Dictionary<ralveto.ShaderType, Material>();
	private ObjectBaseMemComparer<ObjectBaseMem> objectBaseMemComparer = new ObjectBaseMemComparer<ObjectBaseMem>();
	private ObjectMemComparer<ObjectMem> objectMemComparer = new ObjectMemComparer<ObjectMem>();

	private List<ObjectColliderMem> objectsColliderList;

	private int materials_change_tick = 0;
    /// <summary>
    /// Held from a successful beginCollectTriangles until endCollectTriangles. Every read of
    /// collectItems in between happens under it.
    /// </summary>
    private System.Object unloadCollidersMonitor = new System.Object();
    private bool checkCameraEnable = true;


    private object envLock = new object();
    private Vector3 envCameraLastPosition = default(Vector3);
    private Quaternion envCameraLastRotation = default(Quaternion);
    private int envCameraTransformNotChangedStartTick;
	private bool envCameraTransformChanged;
	private bool envCameraOrtho;
    private Vector3 envCameraPos = default(Vector3);
    private Quaternion envCameraRot = default(Quaternion);
    private Vector3 envFromSun = -Vector3.up;
	private bool iglooIsActive;
    private Plane[] envBoxPlanes;

    private Plane[] envFrustumPlanes;
    private Plane[] envFrustumPlanesClip = null;

    private Plane[] envFrustumPlanesClip1 = new Plane[1];
    private Plane[] envFrustumPlanesClip6 = new Plane[6];

    private float envLodBias = 1.0f;
    private float envNearClipPlane;
    private float envFarClipPlane = 500;
    private float envShadowClipPlane = 500;
    private bool envCollisionsDetector = false;
    private int envUpdateCounter;

    private LinkedList<ObjectMem> preWorksList;
    private LinkedList<ObjectMem> worksList;
	private readonly Dictionary<ObjectColliderMem, BacklightObjectWrapper> backlightObjects = new Dictionary<ObjectColliderMem, BacklightObjectWrapper>();
	private readonly Dictionary<ObjectColliderMem, ObjectHighlighter.HighlightColor> backlightObjectsRequest = new Dictionary<ObjectColliderMem, ObjectHighlighter.HighlightColor>();
	private readonly List<ObjectColliderMem> backlightObjectsTmp = new List<ObjectColliderMem>();

	private List<ObjectMem> renderList;
    private object renderListBufLock = new object();
	private List<ObjectMem> renderListBuf;
	private bool renderListBufChanged;
	private List<ObjectMem> renderListThread;
    private bool renderListThreadUpdating;
    private Vector3 renderListCameraPosition = default(Vector3);
    private Quaternion renderListCameraRotation = default(Quaternion);

	private Vector3 _renderListCameraPosition = default(Vector3);
	private Quaternion _renderListCameraRotation = default(Quaternion);

    private bool lastEdgeEffect = false;
    private MonoBehaviour edgeEffect = null;
    private bool lastSSAO = false;
    private bool lastLighting = false;

    private bool _clipping = false;

    private Plane _clippingPlane = new Plane();

    private ClippingBox _clippingBox = new ClippingBox();

    /// <summary>
    /// Preallocated with six planes, one slot per face of the clipping box.
    /// </summary>
    private List<Plane> _clippingBoxPlanes = new List<Plane> { new Plane(), new Plane(), new Plane(), new Plane(), new Plane(), new Plane() };

    private float clippingHighlightThickness = 0;

    private bool _water = true;

    private bool _culling = true;
    private const string CullingOffShaderSuffix = "_CullOff";

    private const string TransparencyShaderSuffix = "_alphablend";

    /// <summary>
    /// Number of feet in one meter.
    /// </summary>
    public const float METER = 3.28084f;

    private bool _aviMode = false;

    private ScreenShotState screenShotState = ScreenShotState.None;
    private RenderTexture backupTexture;
    private int screenShotIntervalStart = 0;
    private int screenShotInterval = 2;
    private int screenShotRequestObjects = 0;
    private int screenShotRequestObjectsStep = 0;
    private int screenShotRequestObjectsAll = 0;
    private bool screenShotRequestFlag = false;

    private int updateObjects = 0;
    private int skippedObjects = 0;

    private bool updateObjectsChanged = false;
    private float updateObjectsSpeed = 1f;

    public const float updateObjectsTime = 0.1f;    // 10 FPS
    public const float updateObjectsTimeVR = 1f / 20f;    // 20 FPS на VR очках

    private bool updateIgnorePrevTick = false;

    private int updateTickPrev = -1;

    private float _upadteDeltaTime = updateObjectsTime;

    private float workDeltaTime;

    /// <summary>
    /// Native functions exported by the StreamVIM library. IntPtr arguments are native objects,
    /// file handles or argument blocks owned on the native side.
    /// </summary>
    [DllImport(StreamVIM)]
    private static extern IntPtr SceneBuilder_Collider_New(int verticesCount, IntPtr args, int format);
    [DllImport(StreamVIM)]
    private static extern void SceneBuilder_Collider_Delete(IntPtr obj);
    [DllImport(StreamVIM)]
    private static extern void SceneBuilder_Collider_SetData(IntPtr obj, IntPtr data, uint offset, int lenght);
    [DllImport(StreamVIM)]
    private static extern bool SceneBuilder_Collider_LoadData(IntPtr obj, IntPtr file, long offset, int lenght);
    [DllImport(StreamVIM)]
    private static extern void SceneBuilder_Collider_UnLoadData(IntPtr obj);

    [DllImport(StreamVIM)]
    private static extern float SceneBuilder_Collider_Intersect(IntPtr obj, IntPtr args);
    [DllImport(StreamVIM)]
    private static extern void SceneBuilder_Collider_GetIntersectTriangle(IntPtr obj, IntPtr args);
    [DllImport(StreamVIM)]
    private static extern bool SceneBuilder_Collider_Nearest(IntPtr obj, IntPtr args);
    [DllImport(StreamVIM)]
    private static extern bool SceneBuilder_Collider_GetMesh(IntPtr obj, IntPtr args);

    [DllImport(StreamVIM)]
    private static extern bool SceneBuilder_CycleBuf_AllocLodBuf(IntPtr args, IntPtr result);
    [DllImport(StreamVIM)]
    private static extern void SceneBuilder_CycleBuf_FreeLodBuf(IntPtr result);

    [DllImport(StreamVIM)]
    private static extern bool SceneBuilder_CycleBuf_AllocTextureBuf(int size, IntPtr args);
    [DllImport(StreamVIM)]
    private static extern void SceneBuilder_CycleBuf_FreeTextureBuf(IntPtr args);

    [DllImport(StreamVIM)]
    private static extern void SceneBuilder_CycleBuf_Reset();

    [DllImport(StreamVIM)]
    private static extern void SceneBuilder_CycleBuf_Init(IntPtr args);

    /// <summary>
    /// Maps a byte range of an open file into plugin slot indx. baseOffset comes back by ref and is
    /// added to every collider offset inside that mapping.
    /// </summary>
    [DllImport(StreamVIM)]
    private static extern IntPtr SceneBuilder_FileMap_Map(int indx, IntPtr file, long offset, long lenght, ref UInt32 baseOffset);

    [DllImport(StreamVIM)]
    private static extern void SceneBuilder_FileMap_UnMap(int indx);

    [DllImport(StreamVIM)]
    private static extern bool SceneBuilder_LoadLod(IntPtr file, long offset, int lenght, IntPtr args, int format);

    [DllImport(StreamVIM)]
    private static extern bool SceneBuilder_LoadTexture(IntPtr file, long offset, int lenght, IntPtr args);

    [DllImport(StreamVIM)]
    private static extern void SceneBuilder_RequestDXTTexture(int indx, IntPtr args);

    [DllImport(StreamVIM)]
    private static extern AnsferNativeTexture SceneBuilder_GetAnsferDXTTexture(ref int indx, ref IntPtr native, ref int errorCode);

    [DllImport(StreamVIM)]
    private static extern void SceneBuilder_CancelDXTTextures();

    [DllImport(StreamVIM)]
    private static extern void SceneBuilder_DeleteTexture(IntPtr native);

    [DllImport(StreamVIM)]
    private static extern SupportedTextureFormat SceneBuilder_GetSupportedTextureFormat();

    [DllImport(StreamVIM)]
    private static extern bool SceneBuilder_LoadBvhNodes(IntPtr file, long offset, int lenght, IntPtr args);

    [DllImport(StreamVIM)]
    private static extern int SceneBuilder_PtrSize();

    [DllImport(StreamVIM)]
    private static extern UInt64 SceneBuilder_GetTaskVM();

    /// <summary>
    /// Closes any existing Instance before this one replaces THIS. It then sets up the cycle buffer
    /// memory and creates the BVH callback delegates once.
    /// </summary>
    public SceneBuilder2()
    {
        if (Instance != null)
            Instance.Close();
        THIS = this;

        initCycleBufMem();

        threadBvhProcessFrustum = new QuantizedBvh.NodeOverlapCallback(threadBvhCallbackFrustum);
        threadBvhProcessColliderFrustum = new QuantizedBvh.NodeOverlapCallback(threadBvhCallbackColliderFrustum);
        collectBvhProcess = new QuantizedBvh.NodeOverlapCallback(collectBvhItem);
    }

    /// <summary>
    /// Returns false without locking when no collider BVH exists. Only a true result may be
    /// followed by endCollectTriangles, because Monitor.Exit on an unheld lock throws.
    /// </summary>
    public bool beginCollectTriangles(Vector3 pUp, Vector3 pDown, float radius, Vector3 motion, int layerMask)
    {
        if (bvhColliders == null)
            return false;

        // The lock stays held after return. Callers run their queries and then must call
        // endCollectTriangles.
        Monitor.Enter(unloadCollidersMonitor);

        collectItemsCount = 0;
        collect_layerMask = layerMask;

        Vector3 lower = pDown;
        Vector3 upper = pUp;

        // Each axis widens the box toward the sign of the motion. For example, with pDown (0,0,0),
        // pUp (0,2,0), motion (1,-0.5,0) and radius 0.5, the box runs from (-0.5,-1,-0.5) to
        // (1.5,2.5,0.5).
        if (motion.x > 0)
            upper.x += motion.x;
        else
            lower.x += motion.x;

        if (motion.y > 0)
            upper.y += motion.y;
        else
            lower.y += motion.y;

        if (motion.z > 0)
            upper.z += motion.z;
        else
            lower.z += motion.z;

        Vector3 pr = new Vector3(radius, radius, radius);
        lower -= pr;
        upper += pr;
        bvhColliders.reportAabbOverlappingNodex(collectBvhProcess, lower, upper);

        return true;
    }

    /// <summary>
    /// The BVH reports colliders as subPart in the high bits and triangleIndex in the low 16 bits.
    /// For example, subPart 1 and triangleIndex 5 give list index 65541. Indices outside
    /// objectsColliderList are ignored.
    /// </summary>
    private void collectBvhItem(int subPart, int triangleIndex)
    {
        int index = (subPart << 16) | triangleIndex;
        if (index < 0 || index >= objectsColliderList.Count)
            return;

        ObjectColliderMem o = objectsColliderList[index];
        // Skips colliders marked with an error or failing the Loaded check. Disabled or
        // transparent ones are also skipped, as are those whose layerMask shares no bit with the
        // query mask.
        if (o.error || !o.Loaded(this))
            return;

        if (!o.enabled || o.transparency || ((collect_layerMask & o.layerMask) == 0))
            return;

        // Overwrites an existing slot when one is free and grows the list only past its current
        // size, so repeated queries stop allocating.
        if (collectItemsCount < collectItems.Count)
            collectItems[collectItemsCount] = o;
        else
            collectItems.Add(o);
        collectItemsCount += 1;
    }

    /// <summary>
    /// Clears the count before releasing the lock, so no later reader sees the previous query's
    /// items.
    /// </summary>
    public void endCollectTriangles()
    {
        collectItemsCount = 0;

        Monitor.Exit(unloadCollidersMonitor);
    }

    /// <summary>
    /// Each collected collider is tested in its own local space. The capsule segment goes through
    /// the inverse instance matrix, and the radius is multiplied by invScale. The two points native
    /// Nearest returns are moved back to world space. The candidate kept is the one whose point
    /// pair is closest in squared distance. The 1e18 start lets the first hit win, and false means
    /// nothing was found.
    /// </summary>
    private bool nearestPointInTrianglesCollected(Vector3 cUp, Vector3 cDown, float r, out Vector3 nearest, out Obj nearestObject)
    {
        bool res = false;
        nearest = new Vector3();
        nearestObject = null;
        Vector3 tmp = new Vector3();
        Vector3 world = new Vector3();
        float dist = 1e18f;
        for (int i = 0, n = collectItemsCount; i < n; ++i)
        {
            ObjectColliderMem c = collectItems[i];

            Matrix4x4 invInstanceMatrix = c.instanceInverseMatrix;
            Vector3 triangleMeshCUp = invInstanceMatrix.MultiplyPoint3x4(cUp);
            Vector3 triangleMeshCDown = invInstanceMatrix.MultiplyPoint3x4(cDown);
            float triangleMeshR = r * c.invScale;

            if (c.colliderMem.Nearest(triangleMeshCUp, triangleMeshCDown, triangleMeshR, ref tmp, ref world))
            {
                tmp = c.instanceMatrix.MultiplyPoint3x4(tmp);
                world = c.instanceMatrix.MultiplyPoint3x4(world);
                // Squared distance between the two returned points, both now in world space. It is
                // compared without a square root, since only the ordering matters.
                float d = (tmp - world).sqrMagnitude;
                if (dist > d)
                {
                    dist = d;
                    res = true;
                    nearest = tmp;
                    nearestObject = c;
                }
            }
        }

        return res;
    }

    /// <summary>
    /// The ray is treated as the segment from its origin to the point at distance, expressed in
    /// each collider's local space. A t above zero counts as a hit. The hit is rebuilt in world
    /// space and ranked by squared distance from the world ray origin, so colliders with different
    /// scales compare fairly.
    /// </summary>
    private bool raycastCollected(Ray ray, out RaycastHitObj hit, float distance)
    {
        Vector3 pointForDistance = ray.GetPoint(distance);
        hit = new RaycastHitObj();
        float nearestDist = 1e18f;

        for (int i = 0, n = collectItemsCount; i < n; ++i)
        {
            ObjectColliderMem c = collectItems[i];

            Matrix4x4 invInstanceMatrix = c.instanceInverseMatrix;
            Vector3 triangleMeshOrigin = invInstanceMatrix.MultiplyPoint3x4(ray.origin);
            Vector3 triangleMeshPoint = invInstanceMatrix.MultiplyPoint3x4(pointForDistance);
            Vector3 tmp = Vector3.zero;
            bool tmp_front = false;
            float t = c.colliderMem.Intersect(triangleMeshOrigin, triangleMeshPoint, ref tmp, ref tmp_front);
            if (t > 0.0f)
            {
                Ray triRay = new Ray(triangleMeshOrigin, invInstanceMatrix.MultiplyVector(ray.direction));
                Vector3 triHit = triRay.GetPoint(t);
                Vector3 hp = c.instanceMatrix.MultiplyPoint3x4(triHit);
                float d = (hp - ray.origin).sqrMagnitude;
                if (nearestDist > d)
                {
                    nearestDist = d;
                    hit.obj = c;
                }
            }
        }

        // Converts the best squared distance back to a length and re-derives the point on the
        // original ray. True is returned only when that hit lies within the requested distance.
        if (hit.obj != null)
        {
            hit.distance = Mathf.Sqrt(nearestDist);
            hit.point = ray.GetPoint(hit.distance);
            return hit.distance <= distance;
        }

        return false;
    }

    /// <summary>
    /// The capsule is center plus height h and radius r. Its core segment is half-height minus
    /// radius on each side of the center, clamped at zero. For example, h=2 and r=0.5 give ends at
    /// center.y±0.5. A height below 2r collapses it to a sphere.
    /// </summary>
    public bool NearestPointInTrianglesCollected(Vector3 center, float r, float h, out Vector3 nearest, out SceneBuilder2.Obj nearestObject)
    {
        float hh = h * 0.5f;
        float rr = hh - r;
        if (rr < 0f)
            rr = 0f;

        Vector3 cUp = new Vector3(center.x, center.y + rr, center.z);
        Vector3 cDown = new Vector3(center.x, center.y - rr, center.z);

        // With section clipping on, both segment ends must have signed distance at most -r to
        // every active plane, otherwise no contact is reported. For example, a plane with normal
        // up and distance 0 and cUp.y=1 gives px=1 > -0.5 and returns false.
        if (Clipping && IsSectionClipping)
        {
            if (IsClippingCube)
            {
                var planes = clippingBoxPlanes;
                for (int i = 0, n = planes.Count; i < n; ++i)
                {
                    Plane plane = planes[i];
                    float px = Vector3.Dot(plane.normal, cUp) + plane.distance;
                    float py = Vector3.Dot(plane.normal, cDown) + plane.distance;
                    if (px > -r || py > -r)
                    {
                        nearest = new Vector3();
                        nearestObject = null;
                        return false;
                    }
                }
            }
            else
            {
                Plane plane = ClippingPlane;
                float px = Vector3.Dot(plane.normal, cUp) + plane.distance;
                float py = Vector3.Dot(plane.normal, cDown) + plane.distance;
                if (px > -r || py > -r)
                {
                    nearest = new Vector3();
                    nearestObject = null;
                    return false;
                }
            }
        }

        return nearestPointInTrianglesCollected(cUp, cDown, r, out nearest, out nearestObject);
    }

    /// <summary>
    /// Shortens the ray's segment by the active clipping planes before casting. A segment clipped
    /// away entirely means a miss.
    /// </summary>
    public bool RaycastCollected(Ray ray, out RaycastHitObj hit, float distance)
    {
        if (Clipping && IsSectionClipping)
        {
            if (IsClippingCube)
            {
                var planes = clippingBoxPlanes;
                Vector3 segmentA = ray.origin;
                Vector3 segmentB = ray.GetPoint(distance);

                bool segementExist = false;
                for (int i = 0, n = planes.Count; i < n; ++i)
                {
                    Plane plane = planes[i];

                    Vector3 c;
                    Vector3 d;

                    // Each box plane can leave the segment as is, empty it (a miss) or trim it.
                    // Trims accumulate, because the next plane clips the already shortened
                    // segment.
                    var t = clippingSegmentPlane(segmentA, segmentB, plane, out c, out d);
                    switch (t)
                    {
                        case ClippingSegmentPlaneType.NO_CLIP:
                            break;
                        case ClippingSegmentPlaneType.EMPTY:
                            hit = new RaycastHitObj();
                            return false;
                        case ClippingSegmentPlaneType.SEGMENT:
                            segementExist = true;
                            segmentA = c;
                            segmentB = d;
                            break;
                    }
                }

                // Only a segment that was actually trimmed needs a rebuilt ray. Otherwise the
                // original ray and distance are cast unchanged.
                if (segementExist)
                {
                    Vector3 dif = segmentB - segmentA;
                    float length = dif.magnitude;
                    dif.Normalize();
                    Ray r = new Ray(segmentA, dif);
                    if (raycastCollected(r, out hit, length))
                    {
                        // The cast started at the trimmed segment's start. The distance is
                        // therefore measured again from the caller's ray origin, so results stay
                        // comparable with unclipped casts.
                        Vector3 dif2 = hit.point - ray.origin;
                        hit.distance = dif2.magnitude;
                        return true;
                    }
                    return false;
                }
                else
                    return raycastCollected(ray, out hit, distance);
            }
            else
            {
                Vector3 segmentA = ray.origin;
                Vector3 segmentB = ray.GetPoint(distance);
                Vector3 r1, r2;
                // With a single plane, NO_CLIP casts the whole ray and SEGMENT casts only the
                // remaining piece. Any other result, such as EMPTY, falls through to a miss.
                switch (clippingSegmentPlane(segmentA, segmentB, ClippingPlane, out r1, out r2))
                {
                    case ClippingSegmentPlaneType.NO_CLIP:
                        return raycastCollected(ray, out hit, distance);

                    case ClippingSegmentPlaneType.SEGMENT:
                        {
                            Vector3 dif = r2 - r1;
                            float length = dif.magnitude;
                            dif.Normalize();
                            Ray r = new Ray(r1, dif);
                            if (raycastCollected(r, out hit, length))
                            {
                                hit.distance = (hit.point - ray.origin).magnitude;
                                return true;
                            }
                            return false;
                        }
                }
                hit = new RaycastHitObj();
                return false;
            }
        }
        return raycastCollected(ray, out hit, distance);
    }

    /// <summary>
    /// Groups colliders by blob index and hands out plugin slots 0, 1, 2 in the order blobs are
    /// first seen. Each blob's size is the furthest offset+length among its colliders. For example,
    /// colliders at 0+100 and 100+50 in one blob give a blobSize of 150.
    /// </summary>
    private void FileMap_Begin()
    {
        if (colliders.Count == 0)
            return;

        int pluginIndx = 0;
        foreach (ColliderMem c in colliders)
        {
            int blobIndex = c.def.storage.blob_index;
            FileMap map;
            if (!fileMap.TryGetValue(blobIndex, out map))
            {
                map = new FileMap();
                map.plugin_indx = pluginIndx++;
                map.basePtr = IntPtr.Zero;
                fileMap.Add(blobIndex, map);
            }

            long end = c.def.storage.offset + c.def.storage.lenght;
            if (map.blobSize < end)
                map.blobSize = end;
        }

        // With 100 or more blobs, mapping is abandoned and fileMap_isUsed stays false.
        if (pluginIndx >= 100)
            return;

        long totalSize = 0;
        foreach (var item in fileMap)
            totalSize += item.Value.blobSize;

        // A pointer size of 4 marks a 32-bit process. There, blobs totalling more than 300 MB are
        // not mapped.
        bool is64 = SceneBuilder_PtrSize() == 8;
        if (!is64 && totalSize > 300 * MB)
            return;

        foreach (var item in fileMap)
        {
            FileMap map = item.Value;
            map.blobPath = getBlobPath(item.Key);
            // Resolves the blob path to a physical file and the blob's offset inside it. Mapping
            // stops here if the lookup fails.
            if (!storage.GetEntryFileInfo(map.blobPath, out map.fileName, out map.blobOffset))
                return;

            try
            {
                map.fileStream = File.Open(map.fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch
            {
                // One failed open closes every stream already opened in this map, ignoring close
                // errors, and mapping is skipped.
                foreach (var other in fileMap)
                {
                    try
                    {
                        if (other.Value.fileStream != null)
                            other.Value.fileStream.Close();
                    }
                    catch
                    {
                    }
                }
                return;
            }
        }

        // The flag is set before mapping so that, if FileMap_Map fails partway, FileMap_End passes
        // its guard and unmaps the blobs that did succeed.
        fileMap_isUsed = true;
        if (!FileMap_Map())
            FileMap_End();
    }

    /// <summary>
    /// Maps every blob through its stream handle and returns false as soon as one mapping yields a
    /// null pointer. Each collider with a native bvhPtr then gets the mapped base plus baseOffset
    /// plus its own storage offset. The blob lookup is repeated only when the blob index differs
    /// from the previous collider's.
    /// </summary>
    private bool FileMap_Map()
    {
        if (!fileMap_isUsed)
            return false;

        foreach (var item in fileMap)
        {
            FileMap map = item.Value;
            IntPtr handle = map.fileStream.Handle;
            map.basePtr = SceneBuilder_FileMap_Map(map.plugin_indx, handle, map.blobOffset, map.blobSize, ref map.baseOffset);
            if (map.basePtr == IntPtr.Zero)
                return false;
        }

        int blobIndex = 0;
        FileMap blobMap = null;
        foreach (ColliderMem c in colliders)
        {
            if (c.bvhPtr == IntPtr.Zero)
                continue;

            int index = c.def.storage.blob_index;
            // The null check covers the first collider, whose index can equal the initial
            // blobIndex of 0 before any map has been fetched.
            if (blobIndex != index || blobMap == null)
            {
                blobMap = fileMap[index];
                blobIndex = index;
            }
            // The offset is passed as a uint and the length as an int, so each value must fit
            // those types.
            SceneBuilder_Collider_SetData(c.bvhPtr, blobMap.basePtr, (uint)(blobMap.baseOffset + c.def.storage.offset), (int)c.def.storage.lenght);
        }

        return true;
    }

    /// <summary>
    /// Clears the flag first, then releases only the mappings with a non-null base and closes every
    /// stream, swallowing close errors. The fileMap entries themselves stay in the dictionary.
    /// </summary>
    private void FileMap_End()
    {
        if (!fileMap_isUsed)
            return;

        fileMap_isUsed = false;
        foreach (var item in fileMap)
        {
            FileMap map = item.Value;
            if (map.basePtr != IntPtr.Zero)
            {
                SceneBuilder_FileMap_UnMap(map.plugin_indx);
                map.basePtr = IntPtr.Zero;
            }

            try
            {
                map.fileStream.Close();
            }
            catch
            {
            }
        }
    }

	/// <summary>
	/// Both ticks are masked to 0..0x7fffffff. When cur has wrapped below prev, the distance from
	/// prev to the top of that range is added to cur. For example, prev=0x7ffffff0 and cur=5 give
	/// 5+15=20.
	/// </summary>
	public static int DeltaTicks(int cur, int prev)
    {
        cur &= 0x7fffffff;
        prev &= 0x7fffffff;
        if (cur >= prev)
            return (cur - prev);
        else
            return cur + (0x7fffffff - prev);
    }
}
