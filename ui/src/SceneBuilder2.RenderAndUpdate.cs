/*
 * Runs the per-frame update and drawing for the scene builder. Update snapshots camera and
 * clipping state under envLock, unloads resources the streaming strategy no longer uses, and works
 * through the queued objects within a 10 or 100 ms budget. renderUpdate then drives a screenshot
 * state machine (None, Interval, Request, ExistInterval, Exist) and sets updateObjects, the number
 * of renderList entries renderScene draws with Graphics.DrawMesh. While a screenshot exists and VR
 * is not forced, renderScene returns early and RenderImage supplies the cached texture instead.
 * ColliderMem holds a native BVH collider with a use counter and memory accounting, and
 * TransparencyLayer swaps material shaders by name suffix.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;
using aux;

public sealed partial class SceneBuilder2
{
    #region ColliderMem class
    public partial class ColliderMem
    {
        /// <summary>
        /// Source definition whose vertex count, storage length, surfaces and format PreCreate
        /// reads.
        /// </summary>
        public vim.ColliderDef def;
        /// <summary>
        /// Incremented each time InitUseCounter moves the counter from -1 to 0.
        /// </summary>
        public int popularity;

        /// <summary>
        /// Value of SB.strategy_cur_tick at which MemCheck last counted this collider, so its
        /// memory is added at most once per tick.
        /// </summary>
        public int strategy_tick;

        /// <summary>
        /// -1 means not yet initialised; InitUseCounter sets 0, then Use and UnUse step it, and
        /// RemoveUnUsed acts only at exactly 0.
        /// </summary>
        public int useCounter = -1;
        public bool loaded;
        public bool error;
        /// <summary>
        /// Bytes charged to the strategy counters, set in PreCreate and subtracted from both
        /// counters when the data is unloaded.
        /// </summary>
        public int memUsage;

        /// <summary>
        /// Native collider handle from SceneBuilder_Collider_New; IntPtr.Zero means none was
        /// created.
        /// </summary>
        [System.NonSerialized]
        public IntPtr bvhPtr = IntPtr.Zero;

        public ColliderMem(vim.ColliderDef def)
        {
            this.def = def;
        }

        /// <summary>
        /// Releases the native collider and zeroes the pointer, so a second call does nothing.
        /// </summary>
        public void delete()
        {
            if (bvhPtr != IntPtr.Zero)
            {
                SceneBuilder_Collider_Delete(bvhPtr);
                bvhPtr = IntPtr.Zero;
            }

        }

        /// <summary>
        /// Acts only while the counter is -1, so repeated calls neither reset the count nor raise
        /// popularity again.
        /// </summary>
        public void InitUseCounter()
        {
            if (useCounter == -1)
            {
                useCounter = 0;
                popularity++;
            }
        }
        /// <summary>
        /// Only when the strategy streams by frustum or area does a release try to unload at once;
        /// otherwise the data stays loaded at count zero.
        /// </summary>
        public void UnUse(SceneBuilder2 SB)
        {
            useCounter--;
            if ((SB.strategy & (SceneBuilder2.Strategy.StreamFrustum | SceneBuilder2.Strategy.StreamArea)) != 0)
                RemoveUnUsed(SB);
        }
        public void Use()
        {
            useCounter++;
        }

        /// <summary>
        /// Unloads only at a zero use count, for a loaded collider without error. The native handle
        /// is kept and only its data is dropped. Locks nest as unloadCollidersMonitor, then
        /// strategy_lock_mem, and both the collider total and the overall memory total fall by
        /// memUsage.
        /// </summary>
        public void RemoveUnUsed(SceneBuilder2 SB)
        {
            if (useCounter == 0)
                if (!error && Loaded())
                {
                    lock (SB.unloadCollidersMonitor)
                    {
                        SceneBuilder_Collider_UnLoadData(bvhPtr);

                        lock (SB.strategy_lock_mem)
                        {
                            SB.strategy_cur_mem_colliders -= memUsage;
                            SB.strategy_cur_mem -= memUsage;
                        }
                        loaded = false;
                    }
                }

        }


        /// <summary>
        /// Adds memUsage to SB.strategy_cur_check_mem on the first call in a strategy tick; a
        /// second call in the same tick adds nothing.
        /// </summary>
        public void MemCheck(SceneBuilder2 SB)
        {
            if (strategy_tick != SB.strategy_cur_tick)
            {
                strategy_tick = SB.strategy_cur_tick;
                SB.strategy_cur_check_mem += memUsage;
            }
        }

        /// <summary>
        /// Rejects meshes over 65000 vertices by setting error, which also keeps RemoveUnUsed away
        /// from them. Otherwise it creates the native collider from the vertex count, the
        /// per-surface index counts and the vertex format.
        /// </summary>
        public bool PreCreate()
        {
            if (def.verticesCount > 65000)
            {
                UnityEngine.Debug.LogWarning("Big collider mesh object found, vertices: " + def.verticesCount);
                error = true;
                return false;
            }

            // Memory cost is taken from the stored data length, narrowed to int.
            memUsage = (int)def.storage.lenght;

            Collider_New_Args args = new Collider_New_Args();
            args.NIndexes = new int[def.surfaces.Count];
            for (int i = 0; i < def.surfaces.Count; i++)
            {
                args.NIndexes[i] = def.surfaces[i].indicesCount;
            }

            // The args object is pinned so a fixed address can be passed to native code; the
            // handle is freed as soon as the call returns.
            GCHandle args_handle = GCHandle.Alloc(args, GCHandleType.Pinned);
            bvhPtr = SceneBuilder_Collider_New(def.verticesCount, args_handle.AddrOfPinnedObject(), (int)def.format);
            args_handle.Free();
            return true;
        }

        public bool Loaded()
        {
            return loaded;
        }

        private static bool _intersectHandleInited;
        private static Collider_IntersectNearest_Args _intersectArgs;
        private static GCHandle _intersectHandle;

        #endregion
    }




    /// <summary>
    /// Callback that fills bounding spheres for objectsList. The index is rebuilt with subPart in
    /// the high bits and triangleIndex in the low 16, so subPart 2 and triangleIndex 5 give 131077.
    /// Out-of-range indexes are ignored. The sphere centre is the AABB midpoint and the radius is
    /// half the diagonal: min (0,0,0) and max (2,2,1) give centre (1,1,0.5), r 1.5 and radius2
    /// 2.25.
    /// </summary>
    private void bvhCallbackObjectBounds(ref QuantizedBvh.Node node, int subPart, int triangleIndex)
    {
        int i = (subPart << 16) | (triangleIndex);
        if (i >= 0 && i < objectsList.Count)
        {
            Vector3 aabbMin = bvhObjects.unQuantize(ref node.aabbMin);
            Vector3 aabbMax = bvhObjects.unQuantize(ref node.aabbMax);
            Vector3 p = (aabbMin + aabbMax) * 0.5f;

            float r;
            r = (aabbMax - aabbMin).magnitude * 0.5f;


            ObjectMem o = objectsList[i];
            o.radius = r;
            o.radius2 = r * r;
            o.pos = p;
        }

    }

    /// <summary>
    /// Same index packing and sphere derivation as bvhCallbackObjectBounds, applied to
    /// objectsColliderList with the collider BVH's quantisation.
    /// </summary>
    private void bvhCallbackColliderBounds(ref QuantizedBvh.Node node, int subPart, int triangleIndex)
    {
        int i = (subPart << 16) | (triangleIndex);
        if (i >= 0 && i < objectsColliderList.Count)
        {

            Vector3 aabbMin = bvhColliders.unQuantize(ref node.aabbMin);
            Vector3 aabbMax = bvhColliders.unQuantize(ref node.aabbMax);
            Vector3 p = (aabbMin + aabbMax) * 0.5f;

            float r;
            r = (aabbMax - aabbMin).magnitude * 0.5f;

            ObjectColliderMem om = objectsColliderList[i];
            om.radius = r;
            om.radius2 = r * r;
            om.pos = p;
        }
    }
    #region Strategy

    /// <summary>
    /// Memory limits in bytes. The maximum starts at three times the 600 MB floor, 1800 MB, and the
    /// minimum at the floor itself.
    /// </summary>
    const long MB = 1024 * 1024;
    const long strategy_max_mem_min = 600 * MB;
    static long _strategy_max_mem = strategy_max_mem_min * 3;
    static long _strategy_min_mem = strategy_max_mem_min;
    static int strategy_max_mem_buf = 20 * (int)MB;
    static int strategy_red_zone_mem = 20 * (int)MB;
    static int strategy_yellow_zone_mem = 30 * (int)MB;
    static long startegy_min_app_mem = 0;
    static bool strategy_inited = false;

    private static SupportedTextureFormat _supportedTextureFormat = SupportedTextureFormat.UNKNOWN;
    private static int thread_guard = 0;
    private static object thread_guard_lock = new object();

    #endregion

    #region Render

    #endregion

    #region AVI play
    /// <summary>
    /// Switches objects between transparent and opaque shaders. A type of -1 selects every object.
    /// Otherwise type is compared with semanticType when semantic types exist, or with objectType
    /// when they don't. Bumping materials_change_tick lets a material shared by several objects be
    /// processed only once per call.
    /// </summary>
    public void TransparencyLayer(int type, bool visibility)
    {
        UnityEngine.Shader.SetGlobalFloat("_alphaBlendGlobal", 0.25f);

        // t is true when the layer is being hidden, which here means made transparent.
        bool t = !visibility; // make transparent
        bool useSemantic = ExistSemanticTypes();

        materials_change_tick++;
        foreach (ObjectMem om in objectsList)
        {
            if (type != -1)
                if (type != (!useSemantic ? (int)om.def.objectType : om.def.semanticType))
                    continue;
            // Objects already in the wanted state are skipped entirely.
            if (om.IsTransparent != t)
            {
                om.IsTransparent = t;
                if (om.materialsMem != null)
                {
                    int s = om.materialsMem.Length;
                    for (int i = 0; i < s; i++)
                    {
                        foreach (var m in om.materialsMem[i])
                        {
                            if (m.change_tick != materials_change_tick)
                            {


                                if (m.instance != null && m.instance.shader != null)
                                {
                                    string shaderName = m.instance.shader.name;

                                    // Going opaque strips the transparency suffix, and materials
                                    // without it are left alone and not stamped. With culling off,
                                    // the culling-off suffix is added back, so "X"+transparency
                                    // becomes "X"+culling-off.
                                    if (!t)
                                    {
                                        int suffixIndex = shaderName.LastIndexOf(TransparencyShaderSuffix);
                                        if (suffixIndex == -1)
                                            continue;

                                        shaderName = shaderName.Remove(suffixIndex);

                                        if (!Culling)
                                            shaderName = shaderName + CullingOffShaderSuffix;
                                    }
                                    else
                                    {
                                        // Going transparent first removes any culling-off suffix,
                                        // so the transparency suffix always follows the base name.
                                        if (!Culling)
                                        {

                                            int i_all_points = shaderName.LastIndexOf(CullingOffShaderSuffix);
                                            if (i_all_points >= 0)
                                                shaderName = shaderName.Remove(i_all_points);
                                        }

                                        shaderName = shaderName + TransparencyShaderSuffix;
                                    }

                                    // Проверяем, есть ли нужный шейдрер
                                    Shader newShader = Shader.Find(shaderName);
                                    // If no shader has the derived name, the material keeps its
                                    // current shader. Otherwise the _uv2Step value read before the
                                    // swap is written back after it.
                                    if (newShader != null)
                                    {
                                        // Сохраняем параметры UV
                                        Vector4 uv2Step = new Vector4(0, 0, 0, 0);
                                        bool changeUv2Step = m.instance.HasProperty("_uv2Step");
                                        if (changeUv2Step)
                                            uv2Step = m.instance.GetVector("_uv2Step");

                                        m.instance.shader = newShader;

                                        // Восстанавливаем
                                        if (changeUv2Step)
                                            m.instance.SetVector("_uv2Step", uv2Step);
                                    }

                                }
                                // Stamped so later objects sharing this material skip it in this
                                // call.
                                m.change_tick = materials_change_tick;
                            }
                        }
                    }
                }
            }
        }

        //make colliders transparent too
        if (useSemantic)
        {
            // Colliders get the same type filter but only record the flag.
            foreach (var oc in objectsColliderList)
            {
                if (type == -1 || type == oc.def.semanticType)
                    oc.transparency = t;
            }
        }
        else
        {
            foreach (var oc in objectsColliderList)
            {
                if (type == -1 || type == (int)oc.def.objectType)
                    oc.transparency = t;
            }
        }

        // Drops any cached screenshot so the next frames draw live with the changed materials.
        renderDisableScreenshotRequest();
    }

    /// <summary>
    /// Entering AVI mode drops the screenshot; leaving it does not.
    /// </summary>
    public bool IsAviMode { get { return _aviMode; } set { if (_aviMode == value) return; if (value) renderDisableScreenshotRequest(); _aviMode = value; } }

    /// <summary>
    /// A frame is ready only in AVI mode, with the camera within updateObjectsTime of the position
    /// and within 0.001 degrees of the rotation at which the render list was built, and with no
    /// streaming in progress.
    /// </summary>
    public bool IsAviModeFrameReady
    {
        get
        {
            if (!IsAviMode)
                return false;

            return (Vector3.Distance(renderListCameraPosition, cameraTransform.position) < updateObjectsTime &&
                Vector3.Distance(renderListCameraRotation.eulerAngles, cameraTransform.rotation.eulerAngles) < 0.001f &&
                !SceneStreamingInProgress);
        }
    }
    #endregion



    private bool ScreenShotExist { get { return screenShotState == ScreenShotState.Exist; } }
    private bool ScreenShotExistOrInterval { get { return screenShotState == ScreenShotState.Exist || screenShotState == ScreenShotState.ExistInterval; } }

    /// <summary>
    /// Only sets a flag, and only from None or Interval; renderUpdate consumes it to force a shot
    /// even while things are changing.
    /// </summary>
    private void ScreenShotRequest()
    {
        if (VRManager.VRForced)
            return;
        if (screenShotState == ScreenShotState.None || screenShotState == ScreenShotState.Interval)
            screenShotRequestFlag = true;
    }

    /// <summary>
    /// While a screenshot is shown, sun shafts and post effects are off. In every other state they
    /// follow the current settings.
    /// </summary>
    private void UpdatePostEffectsByScreenShotState()
    {
        if (VRManager.VRForced)
            return;
        Camera ucam = UnityHelpers.Camera3d;
        if (ucam == null)
            return;
        SunShafts s = ucam.GetComponent<SunShafts>();
        switch (screenShotState)
        {
            case ScreenShotState.Exist:
            case ScreenShotState.ExistInterval:
                if (s != null)
                    s.enabled = false;
                PostEffectsEnabled = false;
                break;
            default:
                if (s != null && Singleton<SettingsService>.Instance != null)
                    s.enabled = Singleton<SettingsService>.Instance.CurrentSettings.SunShafts;
                PostEffectsEnabled = true;
                break;
        }

    }

    /// <summary>
    /// Acts only in the Request state. The backup texture is reallocated when the 3D viewport size
    /// changes, with 24-bit depth, an HDR format when HDR is on, and at least one MSAA sample. If
    /// the shot covered every requested object, the state becomes Exist. Otherwise it becomes
    /// ExistInterval with a fresh timer, and renderUpdate extends the shot later. A failed render
    /// returns to None.
    /// </summary>
    public void renderMakeScreenshot()
    {

        if (VRManager.VRForced)
            return;

        if (screenShotState != ScreenShotState.Request)
            return;
        if (backupTexture != null)
            if (backupTexture.width != UnityHelpers.Width3d || backupTexture.height != UnityHelpers.Height3d)
            {
                RenderTexture.ReleaseTemporary(backupTexture);
                backupTexture = null;
            }

        if (backupTexture == null)
            backupTexture = RenderTexture.GetTemporary(UnityHelpers.Width3d, UnityHelpers.Height3d, 24,
                !Singleton<SettingsService>.Instance.CurrentSettings.HDR ? RenderTextureFormat.Default : RenderTextureFormat.DefaultHDR,
                RenderTextureReadWrite.Default, Math.Max(1, QualitySettings.antiAliasing));

        if (Singleton<ScreenshotMaker>.Instance.RenderToTarget(backupTexture))
            if (screenShotRequestObjectsAll == screenShotRequestObjects)
            {
                screenShotState = ScreenShotState.Exist;
            }
            else
            {
                screenShotIntervalStart = Environment.TickCount;
                screenShotState = ScreenShotState.ExistInterval;
            }
        else
            screenShotState = ScreenShotState.None;
        UpdatePostEffectsByScreenShotState();
    }

    /// <summary>
    /// Resets the state but keeps the texture for reuse; renderDeleteScreenshot is the variant that
    /// releases it.
    /// </summary>
    public void renderDisableScreenshotRequest()
    {
        screenShotState = ScreenShotState.None;
        UpdatePostEffectsByScreenShotState();
    }

    private void renderDeleteScreenshot()
    {
        if (backupTexture != null)
        {
            RenderTexture.ReleaseTemporary(backupTexture);
            backupTexture = null;
        }
        screenShotState = ScreenShotState.None;
        UpdatePostEffectsByScreenShotState();
    }

    /// <summary>
    /// Null unless a completed or partial screenshot exists.
    /// </summary>
    public RenderTexture RenderImage
    {
        get
        {
            if (ScreenShotExistOrInterval)
                return backupTexture;
            return null;
        }
    }

    /// <summary>
    /// Returns how many of the n list entries to draw, steering updateObjects towards a target
    /// frame time. targetFrameRate serves as the smoothing factor: 0.03 by default, or 1/60 ≈
    /// 0.0167 at a 60 fps target, which also sets the minimum target time to 0.0167 s.
    /// </summary>
    private int computeUpdateObjects(int n)
    {
        float minTargetTime = 0;
        float targetTime = VRManager.VRForced ? updateObjectsTimeVR : updateObjectsTime;
        float targetFrameRate = 0.03f;

        if (UnityEngine.Application.targetFrameRate > 0)
        {
            targetFrameRate = 1f / UnityEngine.Application.targetFrameRate;
            minTargetTime = 1f / UnityEngine.Application.targetFrameRate;
            if (targetTime < minTargetTime)
                targetTime = minTargetTime;
        }

        // Time spent draining worksList in Update is excluded from the frame time.
        float deltaTime = updateDeltaTime() - workDeltaTime;
        // The objects-per-second estimate is an exponential average of updateObjects / deltaTime.
        if (deltaTime > minTargetTime * 1.01f)
        {
            if (updateObjectsSpeed == 0)
                updateObjectsSpeed = updateObjects / deltaTime;
            else
                updateObjectsSpeed = updateObjectsSpeed * (1 - targetFrameRate) + (updateObjects / deltaTime) * targetFrameRate;

            // Adjusts only outside a ±20% band; a 0.05 s target gives a band of 0.04 to 0.06 s.
            // With updateObjects 1000, a speed of 10000/s and a factor of 0.03, r = 500, then
            // 1000*0.97 + 500*0.03 = 985, so n becomes 985. Nothing is capped when n ≤
            // updateObjects.
            if (deltaTime < targetTime - 0.2f * targetTime || targetTime + 0.2f * targetTime < deltaTime)
            {
                if (n > updateObjects)
                {
                    int r = (int)(targetTime * updateObjectsSpeed);
                    if (r == 0)
                        r = 1;
                    if (n > r)
                    {

                        r = (int)(updateObjects * (1 - targetFrameRate) + r * targetFrameRate + 0.5f);
                        if (r == updateObjects)
                            r = updateObjects + 1;

                        if (n > r)
                        {
                            n = r;
                        }
                    }
                }
            }
            else
            {
                // Inside the band, the current count is kept as the cap.
                if (n > updateObjects)
                    n = updateObjects;
            }
        }
        else
        {
            // Frames at or under the minimum time reset the speed estimate and grow slowly towards
            // n. With updateObjects 1000, n 2000 and factor 0.03, the result is 1030.
            updateObjectsSpeed = 0;
            if (n > updateObjects)
            {
                int r = (int)(updateObjects * (1 - targetFrameRate) + n * targetFrameRate + 0.5f);
                if (r == updateObjects)
                    r = updateObjects + 1;
                if (n > r)
                    n = r;
            }
        }
        return n;
    }

    /// <summary>
    /// The render list is refilled from its buffer only in None or Interval, so it stays fixed
    /// while a shot is requested or shown. When updateObjects is 0, the whole list count is taken.
    /// </summary>
    private void renderUpdate()
    {
        if (screenShotState == ScreenShotState.None || screenShotState == ScreenShotState.Interval)
        {
            fromRenderListBuf();
        }
        int n = renderList.Count;

        if (updateObjects > 0)
        {
            switch (screenShotState)
            {
                case ScreenShotState.None:
                    if (!IsAviMode)
                    {
                        n = computeUpdateObjects(n);
                        // Since && binds tighter than ||, the interval starts either when the
                        // camera is still, no LOD changed and memory is under the maximum, or when
                        // a shot was requested.
                        if (!envCameraTransformChanged && !updateObjectsChanged && strategy_cur_mem < strategy_max_mem || screenShotRequestFlag)
                        {
                            screenShotInterval = Singleton<SettingsService>.Instance.CurrentSettings.ScreenShotInterval;
                            screenShotIntervalStart = Environment.TickCount;
                            screenShotState = ScreenShotState.Interval;
                        }
                    }
                    break;
                case ScreenShotState.Interval:
                    // Any change cancels the interval unless a shot was explicitly requested.
                    if (envCameraTransformChanged || updateObjectsChanged || strategy_cur_mem >= strategy_max_mem)
                    {
                        if (!screenShotRequestFlag)
                        {
                            n = computeUpdateObjects(n);
                            screenShotState = ScreenShotState.None;
                            break;
                        }
                    }

                    // The shot is built in up to 8 steps. With n 10000 and updateObjects 2000, q
                    // is 5 and the step is 2000, so the first shot draws 2000 objects and each
                    // later extension adds 2000. With n 50000, q is capped at 8, giving a step of
                    // 6250.
                    if (DeltaTicks(Environment.TickCount, screenShotIntervalStart) > screenShotInterval || screenShotRequestFlag)
                    {
                        int q = n / updateObjects;
                        if (q < 1)
                            q = 1;
                        else if (q > 8)
                            q = 8;

                        screenShotRequestObjectsStep = n / q;
                        if (screenShotRequestObjectsStep == 0)
                            screenShotRequestObjectsStep = 1;
                        screenShotRequestObjects = screenShotRequestObjectsStep;
                        screenShotRequestObjectsAll = n;
                        n = screenShotRequestObjects;
                        screenShotRequestFlag = false;

                        screenShotState = ScreenShotState.Request;
                        (Scene.vimRoot as Scene2).renderScreenShotRequest();

                    }
                    else
                    {
                        n = computeUpdateObjects(n);
                    }

                    break;
                // While a shot is pending, the count set when it was requested is kept.
                case ScreenShotState.Request:
                    n = updateObjects;
                    break;
                // Camera movement discards a partial shot. Hitting the memory limit freezes it as
                // final. Otherwise, 2000 ms after the last shot it is extended by one step and
                // requested again.
                case ScreenShotState.ExistInterval:
                    if (envCameraTransformChanged)
                    {
                        n = computeUpdateObjects(n);
                        screenShotState = ScreenShotState.None;
                        UpdatePostEffectsByScreenShotState();
                    }
                    else if (strategy_cur_mem >= strategy_max_mem)
                    {
                        screenShotState = ScreenShotState.Exist;
                        n = updateObjects;
                    }
                    else if (DeltaTicks(Environment.TickCount, screenShotIntervalStart) > 2000)
                    {
                        screenShotRequestObjects += screenShotRequestObjectsStep;
                        if (screenShotRequestObjects > screenShotRequestObjectsAll)
                            screenShotRequestObjects = screenShotRequestObjectsAll;
                        n = screenShotRequestObjects;
                        screenShotState = ScreenShotState.Request;
                        (Scene.vimRoot as Scene2).renderScreenShotRequest();
                    }
                    else
                    {
                        n = updateObjects;
                    }


                    break;
                // A complete shot is dropped only when the camera moves.
                case ScreenShotState.Exist:
                    if (envCameraTransformChanged)
                    {
                        n = computeUpdateObjects(n);
                        screenShotState = ScreenShotState.None;
                        UpdatePostEffectsByScreenShotState();
                    }
                    else
                    {
                        n = updateObjects;
                    }
                    break;

            }
        }

        // Kept for the next frame as the previous count and as renderScene's draw limit.
        updateObjects = n;
        updateObjectsChanged = false;
    }

    volatile static bool _render = true;

    public static event System.Action<bool> OnSceneRenderChanged;

    /// <summary>
    /// Every set drops the current instance's screenshot, even if the value is unchanged; the event
    /// fires only on an actual change.
    /// </summary>
    public static bool doRender
    {
        get
        {
            return _render;
        }
        set
        {
            bool prev = _render;
            _render = value;

            if (Instance != null)
            {
                Instance.renderDisableScreenshotRequest();
            }
            if (prev != _render)
                if (OnSceneRenderChanged != null)
                    OnSceneRenderChanged(_render);
        }
    }

    public static void Repaint()
    {

    }

    public static void KeyDispatcher(Event e)
    {
    }

    /// <summary>
    /// Draws renderList in order until updateObjects objects have been drawn. Disabled entries and
    /// entries without a LOD are counted in skippedObjects and don't count towards the limit.
    /// Entries with their own instance are neither drawn here nor counted. Each submesh k is drawn
    /// on layer 0 with its own material. GIF and video materials use the DrawMesh overload with
    /// shadow casting and receiving turned off.
    /// </summary>
    public void renderScene(Camera cam)
    {

        if (ScreenShotExistOrInterval && !VRManager.VRForced)
            return;

        if (doRender && updateObjects > 0)
        {
            skippedObjects = 0;
            int n = renderList.Count;
            int g = 0;
            for (int i = 0; i < n; i++)
            {
                var om = renderList[i];
                int j = om.currentLod;
                if (!om.enabled || j < 0)
                {
                    skippedObjects++;
                    continue;
                }

                if (om.instance == null)
                {
                    Mesh mesh = om.meshMem.instance[j].mesh;
                    Material[] materials = om.materials[j];
                    MaterialMem[] materialsMem = om.materialsMem[j];
                    Matrix4x4 mx = om.instanceMatrix;
                    int s = materials.Length;
                    for (int k = 0; k < s; k++)
                    {
                        vim.MaterialDef pmat = materialsMem[k].def;
                        if (pmat.materialType == vim.MaterialDef.MaterialType.MotionGIF3D || pmat.materialType == vim.MaterialDef.MaterialType.MotionVIDEO3D)
                        {
                            Graphics.DrawMesh(mesh, mx, materials[k], 0, cam, k, null, false, false);
                        }
                        else
                        {
                            Graphics.DrawMesh(mesh, mx, materials[k], 0, cam, k);
                        }
                    }

                    ++g;
                    if (g >= updateObjects)
                        break;
                }
            }
        }

        // Backlight meshes ignore the draw limit and doRender, but are skipped along with
        // everything else while a screenshot is shown.
        foreach (var kvp in backlightObjects)
        {
            BacklightObjectWrapper b = kvp.Value;
            if (b == null)
                continue;

            if (b.backlightMesh == null || b.backlightObject == null)
                continue;
            Graphics.DrawMesh(b.backlightMesh, b.backlightObject.instanceMatrix, b.backlightMaterial, 0, cam, 0);
        }

    }



    private static Segment3 cur_segment_for_nearestSegment = new Segment3();
    private static UnityEngine.Vector3[] cur_triangle_for_nearestSegment = new UnityEngine.Vector3[3];

    /// <summary>
    /// Builds a cube of half-size distance around position. The a/b/c/d corners lie at y-d (suffix
    /// 0) and y+d (suffix 1). Each Plane takes its orientation from its point winding. For
    /// planes[0], the cross product of b0-a0 = (2d,0,0) and c0-a0 = (2d,0,-2d) is (0,4d²,0), so the
    /// bottom plane faces up into the box.
    /// </summary>
    public Plane[] GenerateBoxPlanesAroundPoint(Vector3 position, float distance)
    {

        Plane[] planes = new Plane[6];
        float d = distance;
        Vector3 a0 = new Vector3(position.x - d, position.y - d, position.z + d);
        Vector3 b0 = new Vector3(position.x + d, position.y - d, position.z + d);
        Vector3 c0 = new Vector3(position.x + d, position.y - d, position.z - d);
        Vector3 d0 = new Vector3(position.x - d, position.y - d, position.z - d);
        Vector3 a1 = new Vector3(position.x - d, position.y + d, position.z + d);
        Vector3 b1 = new Vector3(position.x + d, position.y + d, position.z + d);
        Vector3 c1 = new Vector3(position.x + d, position.y + d, position.z - d);
        Vector3 d1 = new Vector3(position.x - d, position.y + d, position.z - d);

        planes[0] = new Plane(a0, b0, c0);
        planes[1] = new Plane(b0, a0, a1);
        planes[2] = new Plane(c1, c0, b0);
        planes[3] = new Plane(c0, c1, d1);
        planes[4] = new Plane(a0, d0, d1);
        planes[5] = new Plane(d1, b1, a1);

        return planes;
    }
    #region MonoUpdate

    /// <summary>
    /// When the camera is disabled and its state is checked, the tick is skipped, and the next
    /// timer sample is ignored so the pause is not counted as frame time.
    /// </summary>
    public void Update()
    {
        Camera ucam = getMainCamera();
        if (checkCameraEnable && !VRManager.SteamVRForced && !ucam.enabled && !IsAviMode)
        {
            updateIgnorePrevTick = true;
            return;
        }

        // A disabled camera that still passed the check is enabled briefly inside the lock while
        // its state is read, then disabled again.
        bool clearCameraFilag = !ucam.enabled;

        if (!updateIgnorePrevTick)
            updateTimer();
        updateIgnorePrevTick = false;

        #region update backlightObjectsTmp from backlightObjectsRequest, update highlights
        // Request keys are copied into backlightObjectsTmp, and each object is highlighted with
        // its requested colour, clash and opacity; requests are not removed here.
        int backlightObjectsRequestCount = backlightObjectsRequest.Count;
        if (backlightObjectsRequestCount > 0)
        {
            var bKeys = backlightObjectsRequest.Keys;
            backlightObjectsTmp.Clear();
            foreach (var bKey in bKeys)
                backlightObjectsTmp.Add(bKey);

            for (int i = 0; i < backlightObjectsRequestCount; i++)
            {
                ObjectColliderMem om = backlightObjectsTmp[i];
                ObjectHighlighter.HighlightColor hColor = backlightObjectsRequest[om];
                om.BackLightWithColor(true, hColor.color, hColor.clash, hColor.opaque);
            }
            backlightObjectsTmp.Clear();
        }
        #endregion

        SceneStreamingInProgress = (Strategy_cur_mem_buf > 0);

        if (worksList == null)
            return;

        // The work budget is measured from here, so the environment update counts against it.
        int t0 = Environment.TickCount;
        Strategy tmp_strategy_changes = Strategy.LoadAll;
        // The env* fields are written together under envLock.
        lock (envLock)
        {
            if (clearCameraFilag)
                ucam.enabled = true;

            // check if camera transform changed
            if (Vector3.Distance(envCameraLastPosition, cameraTransform.position) < updateObjectsTime &&
                Vector3.Distance(envCameraLastRotation.eulerAngles, cameraTransform.rotation.eulerAngles) < 0.001f)
            {
                // Movement is compared with the last stored pose, which only changes on movement,
                // so slow drift below the threshold adds up until it counts. The still-start tick
                // is set on the transition from moving to still.
                if (envCameraTransformChanged)
                    envCameraTransformNotChangedStartTick = Environment.TickCount;
                envCameraTransformChanged = false;
            }
            else
            {
                envCameraTransformChanged = true;
                envCameraLastPosition = cameraTransform.position;
                envCameraLastRotation = cameraTransform.rotation;
            }

            // обновление параметров окружения
            envCameraPos = cameraTransform.position;
            envCameraRot = cameraTransform.rotation;
            envLodBias = QualitySettings.lodBias;
            envCameraOrtho = getMainCamera().orthographic;
            envNearClipPlane = getMainCamera().nearClipPlane;
            envFarClipPlane = getMainCamera().farClipPlane;

            // Without sun shadows, the shadow range is zero.
            if (Sun.shadows == LightShadows.None)
                envShadowClipPlane = 0;
            else
                envShadowClipPlane = QualitySettings.shadowDistance;

            envFrustumPlanes = GeometryUtility.CalculateFrustumPlanes(getMainCamera());

            // Section clip planes are flipped by negating the normal and distance, which reverses
            // which side each plane keeps. A cube uses six planes and a single section uses one.
            if (Clipping && IsSectionClipping)
            {
                if (IsClippingCube)
                {
                    envFrustumPlanesClip = envFrustumPlanesClip6;
                    for (int i = 0; i < 6; i++)
                    {
                        Plane clipPlane = clippingBoxPlanes[i];
                        Vector3 clipPlaneNormal = clipPlane.normal;
                        clipPlaneNormal.Normalize();
                        clipPlane.normal = -clipPlane.normal;
                        clipPlane.distance = -clipPlane.distance;
                        envFrustumPlanesClip6[i] = clipPlane;
                    }
                }
                else
                {
                    envFrustumPlanesClip = envFrustumPlanesClip1;
                    Plane clipPlane = ClippingPlane;
                    Vector3 clipPlaneNormal = clipPlane.normal;
                    clipPlaneNormal.Normalize();
                    clipPlane.normal = -clipPlane.normal;
                    clipPlane.distance = -clipPlane.distance;
                    envFrustumPlanesClip1[0] = clipPlane;
                }
            }
            else
            {
                envFrustumPlanesClip = null;
            }

            envCollisionsDetector = Singleton<FeaturesHlp>.Instance.CollisionsDetector;

            iglooIsActive = Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive;

            // The box around the camera reaches the far clip distance on every axis.
            envBoxPlanes = GenerateBoxPlanesAroundPoint(envCameraPos, envFarClipPlane);

            if (clearCameraFilag)
                ucam.enabled = false;

            // update strategy
            tmp_strategy_changes = strategy_changes;
            strategy_changes = Strategy.LoadAll;

        }

        if (tmp_strategy_changes != 0)
        {
            if ((tmp_strategy_changes & Strategy.StreamLightMaps) != 0 && strategyIsStreamLightMaps)
                foreach (var tm in lightMaps)
                    tm.RemoveUnUsed();

            if ((tmp_strategy_changes & Strategy.StreamTextures) != 0 && strategyIsStreamTextures)
                foreach (var tm in lightMaps)
                    tm.RemoveUnUsed();

            // For frustum or area streaming, every LOD of each instantiated mesh releases whatever
            // is no longer used.
            if ((tmp_strategy_changes & (Strategy.StreamFrustum | Strategy.StreamArea)) != 0 && (strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) != 0)
                foreach (var mm in meshes)
                    if (mm.instance != null)
                    {
                        for (int k = 0, kl = mm.instance.Length, kc = 0; kc < kl; kc++)
                        {
                            MeshMem.Lod mmi = mm.instance[kc];
                            mmi.RemoveUnUsed();
                        }
                    }
        }

        // The work budget is 10 ms, raised to 100 ms once a perspective camera has been still for
        // more than 500 ms.
        int worksListMaxTimeMs = 10;
        if (!envCameraOrtho && !envCameraTransformChanged && DeltaTicks(Environment.TickCount, envCameraTransformNotChangedStartTick) > 500)
            worksListMaxTimeMs = 100;

        int worksDeltaTime = 0;
        // The budget is checked before each item, so one slow om.Update can overrun it. The lock
        // covers only the dequeue, so updates run outside it.
        while (true)
        {
            worksDeltaTime = DeltaTicks(Environment.TickCount, t0);
            if (worksDeltaTime > worksListMaxTimeMs)
                break;

            ObjectMem om = null;
            lock (worksList)
            {
                if (worksList.Count > 0)
                {
                    om = worksList.First.Value;
                    worksList.RemoveFirst();
                }
                else
                    om = null;
            }

            if (om == null)
                break;

            // A pending LOD request marks the object set as changed, which holds off or cancels a
            // screenshot in renderUpdate.
            if (om.requestLod >= 0)
                updateObjectsChanged = true;
            om.Update(this);
        }
        // Converted to seconds for computeUpdateObjects.
        workDeltaTime = worksDeltaTime * 0.001f;

        // Draw counts are recomputed only when something renders: an enabled camera, SteamVR or
        // AVI mode.
        if (ucam.enabled || VRManager.SteamVRForced || IsAviMode)
            renderUpdate();

        envUpdateCounter++;
    }

    /// <summary>
    /// Frame time comes from Time.deltaTime unless that exceeds 0.3 s, when wall-clock milliseconds
    /// are used instead, with zero forced to 1 ms. Masking with int.MaxValue keeps ticks
    /// non-negative, and the first call only records the tick.
    /// </summary>
    private void updateTimer()
    {

        int curTick = Environment.TickCount & int.MaxValue;

        if (updateTickPrev < 0)
        {
            updateTickPrev = curTick;
            _upadteDeltaTime = Time.deltaTime;
        }
        else
        {
            int deltaTicks = curTick - updateTickPrev;
            updateTickPrev = curTick;

            float deltaTick = Time.deltaTime;
            if (deltaTick > 0.3f)
            {
                if (deltaTicks < 0)
                    deltaTicks = curTick + (int.MaxValue - updateTickPrev);

                if (deltaTicks == 0)
                    deltaTicks = 1;

                _upadteDeltaTime = deltaTicks * 0.001f;
            }
            else
            {
                _upadteDeltaTime = deltaTick;
            }

        }
    }

    /// <summary>
    /// Seconds, as last computed by updateTimer.
    /// </summary>
    public float updateDeltaTime()
    {
        return _upadteDeltaTime;
    }

    /// <summary>
    /// Tone mapping needs both the flag and the ToneMapping setting, and the antialiasing effect
    /// needs the flag and the HDR setting. Nothing happens without the 3D camera or settings.
    /// </summary>
    private bool PostEffectsEnabled
    {
        set
        {
            Camera ucam = UnityHelpers.Camera3d;
            if (ucam == null || Singleton<SettingsService>.Instance == null)
                return;
            var toneMapping = ucam.GetComponent<ToneMapping>();
            if (toneMapping != null)
                toneMapping.enabled = value && Singleton<SettingsService>.Instance.CurrentSettings.ToneMapping;
            var antialiasing = ucam.GetComponent<AntialiasingAsPostEffect>();
            if (antialiasing != null)
                antialiasing.enabled = value && Singleton<SettingsService>.Instance.CurrentSettings.HDR;
        }
    }

    #endregion
}
