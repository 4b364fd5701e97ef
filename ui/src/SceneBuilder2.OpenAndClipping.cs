/*
 * Opens a scene project, turns its definition lists into in-memory texture, material, mesh,
 * collider and object tables, and controls section and map clipping. Open closes any previous
 * scene, opens the storage and checks the version. LoadLocal then builds and creates everything in
 * one call, while PreLoadLocal is an iterator that builds the tables step by step, yields progress
 * values, and ends by placing the camera and setting IsSceneLoaded. Both loaders start the
 * background work and then clear the definition lists, so the Mem lists become the only copy.
 * Clipping state lives in shader globals plus flags: section and map clipping each turn on the
 * master clipping mode, which stays on until both are off and which saves and restores render
 * settings, water and culling.
 */
using amazon.lib;
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using ralveto;
using vim;
using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;


public sealed partial class SceneBuilder2
{
    /// <summary>
    /// Returns the collider objects grouped with obj, and through authoring_tool_id the identifier
    /// of that group. By default the list holds only obj and the id is obj's own. When sceneProps
    /// knows relatives, the list is rebuilt from them, so obj is kept only if its own evvirel_id is
    /// among them, and a non-null but empty relatives list gives an empty result.
    /// </summary>
    public List<ObjectColliderMem> GetObjectColliderRelatives(ObjectColliderMem obj, out string authoring_tool_id)
    {
        authoring_tool_id = obj.def.authoring_tool_id;

        var list = new List<ObjectColliderMem>(1);
        list.Add(obj);
        if (sceneProps != null)
        {
            // A non-empty group id from sceneProps replaces the object's own authoring id. An
            // empty or null one leaves the default in place.
            List<long> list_reletives = sceneProps.GetRelatives(obj.def, out var relativesId); if (!string.IsNullOrEmpty(relativesId)) authoring_tool_id = relativesId;
            if (list_reletives != null)
            {
                list.Clear();
                foreach (var id in list_reletives)
                {
                    // This is a linear search per relative id, so the cost is relatives times
                    // collider objects. Ids with no loaded collider object are skipped silently.
                    var t = objectsColliderList.Find(_obj => _obj.def.evvirel_id == id);
                    if (t != null)
                    {
                        list.Add(t);
                    }
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Same lookup keyed by an authoring id instead of an object. The list is empty, never null,
    /// when sceneProps is not open, the id has no relatives, or none of them are loaded.
    /// </summary>
    public List<ObjectColliderMem> GetObjectColliderRelatives(string authoring_tool_id)
    {
        var list = new List<ObjectColliderMem>();
        if (sceneProps != null)
        {
            List<long> list_reletives = sceneProps.GetRelatives(authoring_tool_id);
            if (list_reletives != null)
            {
                foreach (var id in list_reletives)
                {
                    var t = objectsColliderList.Find(_obj => _obj.def.evvirel_id == id);
                    if (t != null)
                    {
                        list.Add(t);
                    }
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Publishes the list the producer has just filled. Only references are swapped, so the three
    /// lists rotate without copying. If it is called twice before the consumer pulls, the earlier
    /// list goes back to renderListThread and is reused, and the consumer only ever sees the latest
    /// one.
    /// </summary>
    private void toRenderListBuf()
    {
        lock (renderListBufLock)
        {
            var temp = renderListBuf;
            renderListBuf = renderListThread;
            renderListThread = temp;
            renderListBufChanged = true;
        }
    }

    /// <summary>
    /// Consumer side of the swap. It exchanges the published list with renderList only when
    /// something new was published, and it takes the camera pose under the same lock so the pose
    /// and the list stay paired.
    /// </summary>
    private void fromRenderListBuf()
    {
        lock (renderListBufLock)
        {
            if (renderListBufChanged)
            {
                var temp = renderListBuf;
                renderListBuf = renderList;
                renderList = temp;
                renderListCameraPosition = _renderListCameraPosition;
                renderListCameraRotation = _renderListCameraRotation;
                renderListBufChanged = false;
            }
        }
    }

    /// <summary>
    /// Returns null rather than throwing when no scene is open, blobs are missing, or the index is
    /// out of range. For example, with 3 blobs, index 3 or -1 gives null.
    /// </summary>
    private string getBlobPath(int index)
    {
        if (sceneDef == null || index < 0 || sceneDef.blobs == null || index >= sceneDef.blobs.Count)
        {
            return null;
        }
        return sceneDef.blobs[index].path;
    }

    /// <summary>
    /// A storage that fails to open throws. An unsupported version does not throw: it returns an
    /// error result, and storage and sceneDef stay assigned. Callers must check the result before
    /// loading.
    /// </summary>
    public ResultInfo Open(Project project)
    {
        // Tears down any scene already open, so Open can be called again without Close.
        close();

        vim.Storage storage = null;
        storage = vim.FolderStorage.Open(project.Prj4_FolderPath(), project.Prj4_ViewerScene_DefinitionLocalFileName());
        this.storage = storage;
        if (storage == null)
        {
            throw new Exception("failed to open project");
        }
        this.sceneDef = storage.sceneDef;

        if (!vim.SceneDef.IsSupportedVersion(sceneDef.major_version, sceneDef.minor_version))
        {
            string message = string.Format("Unknown scene version {0}.{1}", sceneDef.major_version, sceneDef.minor_version);
            DebugConsole.LogError("SceneBuilder2: " + message);
            return new ResultInfo(Result.SCENE_UNSUPPORTED_VERSION, message, null);
        }
        return ResultInfo.Ok;
    }

    /// <summary>
    /// Called as the last step of both loaders, after every Mem object has been built from these
    /// lists. Any code that reads these lists afterwards gets null. semanticTypes and blobs are not
    /// cleared, so ExistSemanticTypes, GetSemanticTypes and getBlobPath keep working after loading.
    /// </summary>
    private void clearSceneDef()
    {
        sceneDef.tree_objects = null;
        sceneDef.tree_colliders = null;
        sceneDef.objectsCollider = null;
        sceneDef.objectsDescrip = null;
        sceneDef.colliders = null;
        sceneDef.objects = null;
        sceneDef.meshes = null;
        sceneDef.materials = null;
        sceneDef.textures = null;
        sceneDef.lightMaps = null;

        sceneDef.textures_dxt = null;
        sceneDef.textures_pvrtc = null;
    }

    /// <summary>
    /// Teardown order: props first, then the background thread is stopped before the file map is
    /// ended, then screenshot, highlighting and loader state are released. The singleton checks let
    /// this run when those services are absent.
    /// </summary>
    private void close()
    {
        if (sceneProps != null)
        {
            sceneProps.Dispose();
            sceneProps = null;
        }

        threadStop();

        if (!VRManager.VRForced)
        {
            renderDeleteScreenshot();
        }

        FileMap_End();

        if (Singleton<ObjectHighlighter>.Instance != null)
        {
            Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
        }

        if (Singleton<SceneLoader>.Instance != null)
        {
            Singleton<SceneLoader>.Instance.Close();
        }
    }

    /// <summary>
    /// Public close also clears the static THIS reference. The private close is used by Open, which
    /// keeps the instance.
    /// </summary>
    public void Close()
    {
        close();
        THIS = null;
    }

    /// <summary>
    /// Uses the DXT texture set only when that format is supported and the set is non-empty.
    /// Otherwise it falls back to the base textures; textures_pvrtc is never chosen here.
    /// </summary>
    private List<TextureDef> selectTexturesDef()
    {
        var list_TexturesDef = sceneDef.textures;
        var tf = supportedTextureFormat;

        if (tf == SupportedTextureFormat.DXT)
        {
            if (sceneDef.textures_dxt != null && sceneDef.textures_dxt.Count > 0)
            {
                list_TexturesDef = sceneDef.textures_dxt;
            }
        }
        return list_TexturesDef;
    }

    /// <summary>
    /// Synchronous load: every table entry is created immediately with LoadAndCreate. It does not
    /// open sceneProps or call FileMap_Begin, unlike PreLoadLocal.
    /// </summary>
    public void LoadLocal(ralveto.Project project)
    {
        var list_TexturesDef = selectTexturesDef();

        // Texture indexes restart at 0 for lightmaps, so an index is only unique within its own
        // list, and the bool argument tells the two lists apart.
        textures = new List<TextureMem>(list_TexturesDef.Count);
        int index = 0;
        foreach (TextureDef def in list_TexturesDef)
        {
            var texMem = new TextureMem(index++, false, def);
            texMem.LoadAndCreate();
            textures.Add(texMem);
        }

        lightMaps = new List<TextureMem>(sceneDef.lightMaps.Count);
        index = 0;
        foreach (TextureDef def in sceneDef.lightMaps)
        {
            var texMem = new TextureMem(index++, true, def);
            texMem.LoadAndCreate();
            lightMaps.Add(texMem);
        }

        materials = new List<MaterialMem>(sceneDef.materials.Count);
        foreach (MaterialDef def in sceneDef.materials)
        {
            var materialMem = new MaterialMem { def = def };
            materials.Add(materialMem);
            materialMem.LoadAndCreate();
        }

        meshes = new List<MeshMem>(sceneDef.meshes.Count);
        foreach (MeshDef def in sceneDef.meshes)
        {
            var meshMem = new MeshMem(def);
            meshMem.LoadAndCreate();
            meshes.Add(meshMem);
        }

        colliders = new List<ColliderMem>(sceneDef.colliders.Count);
        foreach (ColliderDef def in sceneDef.colliders)
        {
            var meshMem = new ColliderMem(def);
            meshMem.LoadAndCreate();
            colliders.Add(meshMem);
        }

        {
            var objScene = new GameObject(vimRootName, typeof(Scene2));
            Scene.vimRoot = objScene.GetComponent<Scene2>();
            Scene.vimRoot.sceneName = vimRootName;
            applyEnvironment(project);
        }

        {
            // One counter runs across both object lists, so collider objects continue numbering
            // after the last regular object. It is incremented even for objects that fail to
            // create. With 3 objects where the second fails, objectsList holds indexes 0 and 2,
            // and collider objects start at 3.
            int hash_index = 0;
            objectsList = new List<ObjectMem>(sceneDef.objects.Count);
            foreach (ObjectDef def in sceneDef.objects)
            {
                var objMem = new ObjectMem { def = def };
                objMem.hash_index = hash_index++;
                objMem.LoadAndCreate();
                // Objects whose creation fails are dropped from the list and get no use counter.
                if (objMem.isCreated)
                {
                    objectsList.Add(objMem);
                    objMem.InitUseCounter();
                }
            }

            objectsColliderList = new List<ObjectColliderMem>(sceneDef.objectsCollider.Count);
            foreach (ObjectColliderDef def in sceneDef.objectsCollider)
            {
                var objMem = new ObjectColliderMem { def = def };
                objMem.hash_index = hash_index++;
                objMem.LoadAndCreate();
                if (objMem.isCreated)
                {
                    objectsColliderList.Add(objMem);
                    objMem.InitUseCounter();
                }
            }

            preWorksList = new LinkedList<ObjectMem>();
            worksList = new LinkedList<ObjectMem>();

            {
                // Capacity is capped, not the list size. A scene of 50000 objects starts each
                // render list at 20000, and the lists grow if needed.
                int n = sceneDef.objects.Count;
                if (n>20000)
                {
                    n = 20000;
                }
                renderList = new List<ObjectMem>(n);
                renderListBuf = new List<ObjectMem>(n);
                renderListThread = new List<ObjectMem>(n);
            }
            
            // The strategy must be initialised and step 0 run before the thread starts, and the
            // definition lists are cleared only after that.
            srategyInit();
            threadStep0();
            threadStart();

            clearSceneDef();
        }
    }

    /// <summary>
    /// Builds the same tables as LoadLocal but only wraps each definition. Nothing is loaded or
    /// created here.
    /// </summary>
    private void createMemTables()
    {
        var list_TexturesDef = selectTexturesDef();

        textures = new List<TextureMem>(list_TexturesDef.Count);
        int index = 0;
        foreach (TextureDef def in list_TexturesDef)
        {
            var texMem = new TextureMem(index++, false, def);
            textures.Add(texMem);
        }

        lightMaps = new List<TextureMem>(sceneDef.lightMaps.Count);
        index = 0;
        foreach (TextureDef def in sceneDef.lightMaps)
        {
            var texMem = new TextureMem(index++, true, def);
            lightMaps.Add(texMem);
        }

        materials = new List<MaterialMem>(sceneDef.materials.Count);
        foreach (MaterialDef def in sceneDef.materials)
        {
            var materialMem = new MaterialMem { def = def };
            materials.Add(materialMem);
        }

        meshes = new List<MeshMem>(sceneDef.meshes.Count);
        foreach (MeshDef def in sceneDef.meshes)
        {
            var meshMem = new MeshMem(def);
            meshes.Add(meshMem);
        }

        colliders = new List<ColliderMem>(sceneDef.colliders.Count);
        foreach (ColliderDef def in sceneDef.colliders)
        {
            var meshMem = new ColliderMem(def);
            colliders.Add(meshMem);
        }
    }

    /// <summary>
    /// Step-by-step loader meant to be enumerated to the end. Each yielded float is a progress
    /// value, and IsSceneLoaded is set only once the last step runs. Unlike LoadLocal, every object
    /// is kept whether or not creation succeeds, and sceneProps and the file map are opened.
    /// </summary>
    public IEnumerable<float> PreLoadLocal(ralveto.Project project)
    {
        yield return updateObjectsTime;

        createMemTables();

        var objScene = new GameObject(vimRootName, typeof(Scene2));
        Scene.vimRoot = objScene.GetComponent<Scene2>();
        Scene.vimRoot.sceneName = vimRootName;
        applyEnvironment(project);

        // Set before any object is pre-created.
        bMakeTextureReadOnly = true;

        yield return 0.2f;

        objectsList = new List<ObjectMem>(sceneDef.objects.Count);
        foreach (ObjectDef def in sceneDef.objects)
        {
            var objMem = new ObjectMem { def = def };
            objMem.PreCreate();
            objectsList.Add(objMem);
            objMem.InitUseCounter();
        }
        // Temporary pre-create data is released in a second pass, only after every object has run
        // PreCreate.
        foreach (var itemObjectMem in objectsList)
        {
            itemObjectMem.ClearPreCreateTmpData();
        }

        objectsColliderList = new List<ObjectColliderMem>(sceneDef.objectsCollider.Count);
        foreach (ObjectColliderDef def in sceneDef.objectsCollider)
        {
            var objMem = new ObjectColliderMem { def = def };
            objMem.PreCreate();
            objectsColliderList.Add(objMem);
            objMem.InitUseCounter();
        }

        sceneProps = project.Prj4_ViewerSceneOpenProps();
        FileMap_Begin();

        preWorksList = new LinkedList<ObjectMem>();
        worksList = new LinkedList<ObjectMem>();
        renderList = new List<ObjectMem>(sceneDef.objects.Count);
        renderListBuf = new List<ObjectMem>(sceneDef.objects.Count);
        renderListThread = new List<ObjectMem>(sceneDef.objects.Count);

        yield return 0.3f;

        srategyInit();
        threadStep0();
        yield return 0.4f;
        threadStart();
        yield return 0.5f;

        clearSceneDef();
        checkCameraEnable = false;

        // Waits about 2000 ms with camera checks off, yielding progress that climbs from 0.5 to
        // 1.0. Environment.TickCount counts milliseconds, so 1000 ms after the start the value is
        // 0.5 + 1000/2000 × 0.5 = 0.75.
        int wait = 2000;
        int tickBegin = Environment.TickCount;
        for (int tick = tickBegin; DeltaTicks(tick, tickBegin) < wait; tick = Environment.TickCount)
            yield return 0.5f + (DeltaTicks(tick, tickBegin)) / (float)wait * 0.5f;

        checkCameraEnable = true;

        fixCameraStartPos();

        IsSceneLoaded = true;
    }

    /// <summary>
    /// Lifts the kinematic controller out of any surface under it, then points the navigation pivot
    /// at the centre of the object BVH bounds.
    /// </summary>
    private void fixCameraStartPos()
    {
        var kinematicController = UnityEngine.Object.FindObjectOfType(typeof(KinematicController)) as KinematicController;
        if (kinematicController != null)
        {
            // The ray starts at the controller position minus its center offset and points
            // straight down. Its length is half the height, where the height is raised to at least
            // twice the radius, so the ray is never shorter than the radius.
            var rayTop = kinematicController.transform.position - kinematicController.center;
            var ray = new Ray(rayTop, new Vector3(0, -1, 0));
            float h = kinematicController.height;
            if (h < 2 * kinematicController.radius)
            {
                h = 2 * kinematicController.radius;
            }
            var d = h * 0.5f;
            {
                RaycastHitObj hitObj;
                // 268435199 is the layer mask passed to the raycast; the false flag is passed
                // through as given.
                if (Instance.Raycast(ray, out hitObj, d, 268435199, false))
                {
                    // A hit closer than d gives a negative delta, and the controller is raised by
                    // that amount. With height 1.8 and radius 0.3, d is 0.9; a hit at 0.6 gives
                    // delta -0.3, and the controller moves up by 0.3.
                    float delta = hitObj.distance - d;
                    if (delta <= 0)
                    {
                        rayTop.y -= delta;
                        kinematicController.transform.position = rayTop + kinematicController.center;
                    }
                }
            }
        }

        var bvh = GetBvhObjects();
        if (bvh != null)
        {
            var camPivot = (bvh.m_bvhAabbMin + bvh.m_bvhAabbMax) * 0.5f;
            if (Scene.vimRoot != null)
            {
                Scene.vimRoot.navigatePivot = camPivot;
            }
        }
    }

    /// <summary>
    /// Reopens the scene props from the project only if they were already open. When no scene is
    /// open, nothing is created.
    /// </summary>
    public void OnProjectUploadToCloud(ralveto.Project project)
    {
        if (sceneProps != null)
        {
            sceneProps.Dispose();
            sceneProps = project.Prj4_ViewerSceneOpenProps();
        }
    }

    public bool ExistSemanticTypes()
    {
        return sceneDef.semanticTypes != null && sceneDef.semanticTypes.Count > 0;
    }

    /// <summary>
    /// Returns a new array copied from the scene list, so callers can change it freely. It returns
    /// null when the scene has no semantic types.
    /// </summary>
    public string[] GetSemanticTypes()
    {
        if (!ExistSemanticTypes())
            return null;

        var semanticTypes = new string[sceneDef.semanticTypes.Count];
        for (int i = 0; i < semanticTypes.Length; i++)
            semanticTypes[i] = sceneDef.semanticTypes[i];
        return semanticTypes;
    }

    /// <summary>
    /// Marks which layer indexes are used by regular objects; collider objects are not counted.
    /// Semantic types are used when the scene has them, otherwise object types. Indexes outside
    /// 0..Length-1 are ignored. With Length 4 and objects of type 1 and 7, the result is [false,
    /// true, false, false].
    /// </summary>
    public bool[] GetLayersList(int Length)
    {
        bool[] arrLayers = new bool[Length];

        if (ExistSemanticTypes())
        {
            foreach (var objMem in objectsList)
            {
                int lt = objMem.def.semanticType;
                if (lt >= 0 && lt < arrLayers.Length)
                {
                    arrLayers[lt] = true;
                }
            }
        }
        else
        {
            foreach (var objMem in objectsList)
            {
                int lt = (int)objMem.def.objectType;
                if (lt >= 0 && lt < arrLayers.Length)
                {
                    arrLayers[lt] = true;
                }
            }
        }

        return arrLayers;
    }

    /// <summary>
    /// Type -1 applies the visibility to every object. Otherwise only objects whose semantic type
    /// matches are changed, or whose object type matches when the scene has no semantic types.
    /// Collider objects follow the same rule.
    /// </summary>
    public void ShowLayer(int type, bool visibility)
    {
        if (ExistSemanticTypes())
        {
            foreach (var objMem in objectsList)
            {
                if (type == -1 || type == objMem.def.semanticType)
                    objMem.enabled = visibility;
            }
            foreach (var objMem in objectsColliderList)
            {
                if (type == -1 || type == objMem.def.semanticType)
                    objMem.enabled = visibility;
            }
        }
        else
        {
            foreach (var objMem in objectsList)
            {
                if (type == -1 || type == (int)objMem.def.objectType)
                    objMem.enabled = visibility;
            }
            foreach (var objMem in objectsColliderList)
            {
                if (type == -1 || type == (int)objMem.def.objectType)
                    objMem.enabled = visibility;
            }
        }

        // Visibility changed, so the current screenshot is no longer valid.
        renderDisableScreenshotRequest();
    }

    /// <summary>
    /// The backing delegates are static, so handlers are shared by every SceneBuilder2 instance and
    /// stay attached across scene loads until they are removed.
    /// </summary>
    public static event Action<bool> ClippingChanging
    {
        add { clippingChanging = (Action<bool>)Delegate.Combine(clippingChanging, value); }
        remove { clippingChanging = (Action<bool>)Delegate.Remove(clippingChanging, value); }
    }
    public static event Action ClippingModeChanged
    {
        add { clippingModeChanged = (Action)Delegate.Combine(clippingModeChanged, value); }
        remove { clippingModeChanged = (Action)Delegate.Remove(clippingModeChanged, value); }
    }
    public bool Clipping
    {
        get 
        { 
            return _clipping;
        }
    }
    public Plane ClippingPlane
    {
        get
        {
            return _clippingPlane;
        }
    }
    public ClippingBox clippingBox
    {
        get
        {
            return _clippingBox;
        }
    }
    /// <summary>
    /// Expands each TwoPlanes into a pair of planes: (n, d1) and the opposite normal with d2. They
    /// are written to indexes 2i and 2i+1, so 3 TwoPlanes fill 6 entries. The same list instance is
    /// overwritten on every read, and it must already hold at least twice as many entries as there
    /// are TwoPlanes, or the indexer throws.
    /// </summary>
    public List<Plane> clippingBoxPlanes
    {
        get
        {
            var planes = _clippingBox.planes;
            for (int i = 0; i < planes.Length; i++)
            {
                var a = new Plane(planes[i].n, planes[i].d1);
                var b = new Plane(-planes[i].n, planes[i].d2);
                _clippingBoxPlanes[2 * i] = a;
                _clippingBoxPlanes[2 * i + 1] = b;
            }
            return _clippingBoxPlanes;
        }
    }

    /// <summary>
    /// Master clipping switch shared by section and map clipping. clippingChanging(true) fires on
    /// every enable request, even if clipping is already on, while clippingChanging(false) fires
    /// only if clipping is on. Both fire before the no-change early return. clippingModeChanged
    /// fires only on an actual change.
    /// </summary>
    private void ToggleClipping(bool enable, bool silently)
    {
        if (!silently && clippingChanging != null)
        {
            if (enable) clippingChanging(true);
            else if (_clipping) clippingChanging(false);
        }

        if (_clipping == enable)
            return;
        _clipping = enable;
        
        if (enable)
        {
            Shader.EnableKeyword("CLIPPING_PLANE");
            Shader.DisableKeyword("CLIPPING_PLANE_OFF");

            // Turning culling off swaps material shaders to their culling-off variants, so faces
            // behind the cut surface can be seen.
            SwitchCulling(false);

            // Disable water
            ToggleWater(false);

            // save ssao status
            lastSSAO = Singleton<SettingsService>.Instance.CurrentSettings.SSAO;
            // The current SSAO and Lighting values are saved before they are forced off and
            // locked, so disabling clipping can restore them.
            Singleton<SettingsService>.Instance.CurrentSettings.SSAO = false;
            Singleton<SettingsService>.Instance.CurrentSettings.SSAOChangable = false;

            lastLighting = Singleton<SettingsService>.Instance.CurrentSettings.Lighting;
            Singleton<SettingsService>.Instance.CurrentSettings.Lighting = false;
            Singleton<SettingsService>.Instance.CurrentSettings.LightingChangable = false;

            // Disable EdgeDetectEffectNormals manually
            if (edgeEffect == null && UnityHelpers.Camera3d != null)
                edgeEffect = UnityHelpers.Camera3d.GetComponent<EdgeDetectEffectNormals>();
            if (edgeEffect != null)
            {
                lastEdgeEffect = edgeEffect.enabled;
                edgeEffect.enabled = false;
            }
        }
        else
        {
            // Restore states
            Shader.DisableKeyword("CLIPPING_PLANE");
            Shader.EnableKeyword("CLIPPING_PLANE_OFF");
            // Each restore step runs in its own try block, so a failure in one is logged and does
            // not skip the later steps, including turning water back on.
            try
            {
                if (Singleton<SettingsService>.Instance != null)
                {
                    // The settings are unlocked before their saved values are written back.
                    Singleton<SettingsService>.Instance.CurrentSettings.SSAOChangable = true;
                    Singleton<SettingsService>.Instance.CurrentSettings.SSAO = lastSSAO;
                    Singleton<SettingsService>.Instance.CurrentSettings.LightingChangable = true;
                    Singleton<SettingsService>.Instance.CurrentSettings.Lighting = lastLighting;
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            try
            {
                if (edgeEffect != null)
                    edgeEffect.enabled = lastEdgeEffect;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }

            try
            {
                SwitchCulling(true);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }

            // Enable water back
            ToggleWater(true);
        }

        if (clippingModeChanged != null) clippingModeChanged();
    }
    public void TurnOffClippingHighlight()
    {
        SetClippingHighlightThickness(-1);
    }
    /// <summary>
    /// Pushes the shader global only when the value really changes. A negative value such as -1 is
    /// the off state that TurnOffClippingHighlight uses.
    /// </summary>
    public void SetClippingHighlightThickness(float thickness)
    {
        if (!Mathf.Approximately(clippingHighlightThickness, thickness))
        {
            clippingHighlightThickness = thickness;
            Shader.SetGlobalFloat("_HighlightThickness", clippingHighlightThickness);
        }
    }
    public bool IsSectionClipping
    {
        get;
        private set;
    }
    public bool IsClippingCube
    {
        get;
        private set;
    }
    /// <summary>
    /// Sets three pairs of parallel cut planes as shader globals: P feeds slots 1–2, K slots 3–4
    /// and M slots 5–6, each with two distances along its normal. It then turns on section clipping
    /// in cube mode and the master clipping switch.
    /// </summary>
    public void SetClippingCube(Vector3 normal_P, float dp1, float dp2, Vector3 normal_K, float dk1, float dk2, Vector3 normal_M, float dm1, float dm2, bool silently = false)
    {
        Shader.SetGlobalFloat("_ClipA1", normal_P.x);
        Shader.SetGlobalFloat("_ClipB1", normal_P.y);
        Shader.SetGlobalFloat("_ClipC1", normal_P.z);
        Shader.SetGlobalFloat("_ClipD1", dp1);
        Shader.SetGlobalFloat("_ClipD2", dp2);

        Shader.SetGlobalFloat("_ClipA3", normal_K.x);
        Shader.SetGlobalFloat("_ClipB3", normal_K.y);
        Shader.SetGlobalFloat("_ClipC3", normal_K.z);
        Shader.SetGlobalFloat("_ClipD3", dk1);
        Shader.SetGlobalFloat("_ClipD4", dk2);
        
        Shader.SetGlobalFloat("_ClipA5", normal_M.x);
        Shader.SetGlobalFloat("_ClipB5", normal_M.y);
        Shader.SetGlobalFloat("_ClipC5", normal_M.z);
        Shader.SetGlobalFloat("_ClipD5", dm1);
        Shader.SetGlobalFloat("_ClipD6", dm2);

        SetSectionClipping(true);
        ToggleCubeCut(true);

        // The plane data is also written into the clipping box entries that clippingBoxPlanes
        // reads.
        TwoPlanes p = _clippingBox.planes[0];
        p.n = normal_P;
        p.d1 = dp1;
        p.d2 = dp2;

        TwoPlanes m = _clippingBox.planes[1];
        m.n = normal_M;
        m.d1 = dm1;
        m.d2 = dm2;

        TwoPlanes k = _clippingBox.planes[2];
        k.n = normal_K;
        k.d1 = dk1;
        k.d2 = dk2;

        ToggleClipping(true, silently);
    }
    public bool IsMapClipping
    {
        get;
        private set;
    }
    public float MapClippingLevel
    {
        get;
        private set;
    }
    /// <summary>
    /// Single-plane section cut: slot 1 gets the plane, and the second distance is set to D + 20.
    /// Cube mode is turned off, so a later cube cut must set all three pairs again.
    /// </summary>
    public void SetClippingPlane(Vector3 normal, float D, bool silently = false)
    {
        Shader.SetGlobalFloat("_ClipA1", normal.x);
        Shader.SetGlobalFloat("_ClipB1", normal.y);
        Shader.SetGlobalFloat("_ClipC1", normal.z);
        Shader.SetGlobalFloat("_ClipD1", D);
        Shader.SetGlobalFloat("_ClipD2", D + 20);

        SetSectionClipping(true);
        ToggleCubeCut(false);

        _clippingPlane.normal = normal;
        _clippingPlane.distance = D;

        ToggleClipping(true, silently);
    }
    private void ToggleCubeCut(bool enabled)
    {
        var wasClippingCube = IsClippingCube;
        IsClippingCube = enabled;
        Shader.SetGlobalFloat("_IsCubeCut", enabled ? 1 : 0);

        // clippingModeChanged fires only when the cube state actually changes; a repeated call stays silent.
        if (wasClippingCube != IsClippingCube && clippingModeChanged != null)
            clippingModeChanged();
    }
    /// <summary>
    /// Map clipping is tracked separately from section clipping. Turning it on also turns on the
    /// master switch, and the level is kept in MapClippingLevel.
    /// </summary>
    public void SetMapClipping(float ylevel, bool silently = false)
    {
        IsMapClipping = true;
        MapClippingLevel = ylevel;
        Shader.SetGlobalFloat("_MapLevel", ylevel);
        Shader.SetGlobalFloat("_IsMapEnabled", 1);

        ToggleClipping(true, silently);
    }
    /// <summary>
    /// The master switch goes off only if section clipping is also off. Otherwise clipping stays on
    /// for the section cut.
    /// </summary>
    public void DisableMapClipping(bool silently = false)
    {
        IsMapClipping = false;
        Shader.SetGlobalFloat("_IsMapEnabled", 0);

        if (!IsSectionClipping && !IsMapClipping) ToggleClipping(false, silently);
    }
    private void SetSectionClipping(bool clip)
    {
        var wasSectionClipping = IsSectionClipping;
        IsSectionClipping = clip;
        Shader.SetGlobalFloat("_IsSectionCut", clip ? 1 : 0);

        if (wasSectionClipping != IsSectionClipping && clippingModeChanged != null)
            clippingModeChanged();
    }
    /// <summary>
    /// Mirrors DisableMapClipping: the master switch goes off only when map clipping is off too.
    /// </summary>
    public void DisableSectionClipping(bool silently = false)
    {
        SetSectionClipping(false);
        if (!IsSectionClipping && !IsMapClipping) ToggleClipping(false, silently);
    }
    /// <summary>
    /// Turns both cut kinds off, then forces the master switch off. The second ToggleClipping call
    /// finds clipping already off and raises no events. IsClippingCube is left as it was.
    /// </summary>
    public void DisableClipping(bool silently = false)
    {
        SetSectionClipping(false);
        DisableMapClipping(silently);
        ToggleClipping(false, silently);
    }

    /// <summary>
    /// Only objects flagged as water that have a live instance are shown or hidden. The early
    /// return skips the scan when the state is unchanged.
    /// </summary>
    public void ToggleWater(bool enable)
    {
        if (_water == enable)
            return;
        _water = enable;
        foreach (var o in objectsList)
            if (o.bWater && o.instance != null)
                o.instance.SetActive(enable);
    }

    public bool Culling
    {
        get
        {
            return _culling;
        }
        private set
        {
            _culling = value;
        }
    }

    /// <summary>
    /// Swaps each material's shader between its normal and culling-off variants. Each swap happens
    /// by changing the shader name and looking the result up with Shader.Find.
    /// </summary>
    private void SwitchCulling(bool culling)
    {
        if (Culling == culling)
            return;
        Culling = culling;

        bool cull_there = false == culling;

        // A new tick value marks a pass, so a material shared by many objects is switched only
        // once per pass.
        materials_change_tick += 1;
        foreach (var o in objectsList)
        {
            if (o.materialsMem == null)
                continue;

            for (int i = 0; i < o.materialsMem.Length; ++i)
            {
                foreach (var m in o.materialsMem[i])
                {
                    if (m.change_tick != materials_change_tick)
                    {
                        if (m.instance != null && m.instance.shader != null)
                        {
                            var shader_name = m.instance.shader.name;
                            int index;
                            // Restoring culling cuts the name at the last culling-off suffix. For
                            // example, name + suffix goes back to name, and a shader without the
                            // suffix is left unchanged.
                            if (!cull_there)
                            {
                                index = shader_name.LastIndexOf(CullingOffShaderSuffix);
                                if (index == -1)
                                    continue;
                                shader_name = shader_name.Remove(index);
                            }
                            else
                            {
                                // Disabling culling appends the culling-off suffix unless the name
                                // contains the transparency suffix.
                                int index2 = shader_name.LastIndexOf(TransparencyShaderSuffix);
                                if (index2 < 0)
                                {
                                    shader_name += CullingOffShaderSuffix;
                                }
                                else
                                {
                                    // no need to switch transparent material since it has no culling
                                    continue;
                                }
                            }

                            // If no shader has the new name, the material keeps its current shader
                            // but is still marked for this pass.
                            var nextShader = Shader.Find(shader_name);
                            if (nextShader != null)
                            {
                                // The _uv2Step vector is read before the swap and written back
                                // after it, so the value survives the shader change.
                                var SavedST = new Vector4(0, 0, 0, 0);
                                bool b = m.instance.HasProperty("_uv2Step");
                                if (b)
                                {
                                    SavedST = m.instance.GetVector("_uv2Step");
                                }

                                m.instance.shader = nextShader;

                                if (b)
                                {
                                    m.instance.SetVector("_uv2Step", SavedST);
                                }
                            }
                        }

                        m.change_tick = materials_change_tick;
                    }
                }
            }
        }

        // Shaders changed, so the current screenshot is no longer valid.
        renderDisableScreenshotRequest();
    }
}
