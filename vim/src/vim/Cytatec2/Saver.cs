/*
 * Opens a ralveto project, exports scene objects into a SceneDef and a binary stream, and writes
 * component, property and string rows to a SQLite database. InitialProject keeps the open project,
 * scene description and site location in static fields. OpenProject must run before Close, which
 * commits the project and disposes it. Saver runs a ThreadSaver's Init and Close on short-lived
 * joined threads. Saver either inserts database rows directly or buffers components and passes
 * them through a locked queue to a background DBSaverFunc thread. Every IVIMEXP_Object type here
 * has a Save that appends its data to the matching SceneDef list; vMesh also writes its vertex
 * buffers to the writer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;

namespace vim.Cytatec2
{
    ///////////////////////////////////////////////////////////////
    public static class InitialProject
    {
        /// <summary>
        /// Set by OpenProject and cleared by Close. WritePreview and Close leave the project alone
        /// while this is null.
        /// </summary>
        static ralveto.Project prj = null;
        /// <summary>
        /// Public so callers can set it before Close. Close passes it to CommitProps and then
        /// always resets it to null.
        /// </summary>
        public static ralveto.IPlansExporter planesExp = null;
        /// <summary>
        /// The OpenProject parameter of the same name hides this field, so assignments to it are
        /// qualified with InitialProject.
        /// </summary>
        static cytatec.SceneDesc sceneDesc = null;
        static SiteLocation siteLocation = null;
   
        /// <summary>
        /// Never throws: any failure is logged and the method returns null. On success it returns
        /// the opened project, with the revision and current document taken from export_args.
        /// </summary>
        public static ralveto.Project OpenProject(ExportArgs export_args, cytatec.SceneDesc sceneDesc, SiteLocation siteLocation = null)
        {
            try
            {
                // A default description with a fresh cytatec.Guid and an empty location lets Close
                // and UpdateProjectLocation dereference sceneDesc without a null check.
                if(sceneDesc == null)
                {
                    amazon.lib.Log.Write("Achtung : InitialProject::OpenProject.sceneDesc is null, creating default");
                    sceneDesc = new cytatec.SceneDesc(){id = new cytatec.Guid(), location = new cytatec.ProjectLocation()};
                }
                // These statics are stored before the project is opened, so they stay set even if
                // opening fails.
                InitialProject.sceneDesc = sceneDesc;
                InitialProject.siteLocation = siteLocation;
                prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(export_args.project_folder_name));
                // The revision is selected before the current document id is assigned.
                prj.Prj4_SelectRevisonById(export_args.project_revision_id);
                prj.Prj4_CurrentDocId = export_args.document_cad_id;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Project open error: {0}", ex.ToString());
                // If a later step throws, such as revision selection, the already opened project
                // is disposed so that the method returns null rather than a half-configured
                // project.
                if(prj != null)
                {
                    prj.Dispose();
                    prj = null;
                }
            }
            return prj;
        }
        /// <summary>
        /// Passes the stream to the project's thumbnail update only while a project is open;
        /// otherwise it does nothing.
        /// </summary>
        public static void WritePreview(Stream stream)
        {
            if (prj != null)
                prj.Prj4_UpdateTrumb(stream);
        }
        /// <summary>
        /// Needs a prior OpenProject. Until then the static sceneDesc is null and this assignment
        /// throws NullReferenceException.
        /// </summary>
        public static void UpdateProjectLocation(cytatec.ProjectLocation projLoc)
        {
            sceneDesc.location = projLoc;
        }
        /// <summary>
        /// With import true, it always writes the location from the static sceneDesc. With import
        /// false, it first reads the project's stored description and writes only if none exists.
        /// If one exists, the stored location is kept and only a warning is logged when the two
        /// differ.
        /// </summary>
        static void updateSceneDesc(bool import)
        {
            // In import mode the stored description is not read, so the write below always
            // happens.
            var desc = import ? null : prj.Prj4_GetSceneDesc();
            if (desc == null)
            {
                prj.Prj4_UpdateSceneDesc(new SceneDescContent(){
                    project_location = new SProjectLocation()
                    {
                       Angle = sceneDesc.location.Angle,
                       Elevation = sceneDesc.location.Elevation,
                       EastWest = sceneDesc.location.EastWest,
                       NorthSouth = sceneDesc.location.NorthSouth,
                   }
                }
               , import);
            }
            else
            {
                try
                {
                    var loc = desc.Data.project_location;
                    // Both locations are compared as LitJson text, so any difference in serialized
                    // field values counts as a change.
                    var l1 = LitJson.JsonMapper.ToJson(desc.Data.project_location);
                    var l2 = LitJson.JsonMapper.ToJson(sceneDesc.location);
                    if (l1 != l2)
                        amazon.lib.Log.Write("WARNING : Skipping ProjectLocation changes");
                }
                catch
                { 
                }
            }
        }
        /// <summary>
        /// Returns NoChanges when no project is open. Otherwise CommitProps runs even when cancel
        /// is true. The scene description is written only for a non-cancelled, successful commit,
        /// and the project is disposed either way.
        /// </summary>
        public static amazon.lib.ResultInfo Close(bool cancel = false)
        {
            amazon.lib.ResultInfo res = new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges);
            if (prj != null)
            {
                res = prj.CommitProps(planesExp, sceneDesc, siteLocation, cancel);
                if(!cancel && res.IsOk)
                {
                    if(sceneDesc != null)
                    {
                        // updateSceneDesc reads Angle, Elevation and other fields from the
                        // location, so a null location is replaced first.
                        if(sceneDesc.location == null)
                            sceneDesc.location = new cytatec.ProjectLocation();
                        // The import pass writes the location first; the non-import pass then
                        // reads it back and only logs if it differs.
                        updateSceneDesc(true);
                        updateSceneDesc(false);
                    }
                    else
                        amazon.lib.Log.Write("WARNING : sceneDesc is null");
                }
                // Disposal happens even when the commit failed or was cancelled, so the next
                // export needs a new OpenProject.
                prj.Dispose();
                prj = null;
            }
            planesExp = null;
            return res;
        }
    }

    /// <summary>
    /// Maps strings to dense indexes and writes scene hierarchy and property rows, either on the
    /// caller's thread or through a queue drained by DBSaverFunc. The constructor and Close run the
    /// ThreadSaver's Init and Close on joined threads.
    /// </summary>
    public class Saver
    {
        /// <summary>
        /// Volatile so that the DB thread sees the flag that Close sets from another thread.
        /// </summary>
        volatile bool dbSaverTerminate = false;
        Thread tDBSaver = null;
        /// <summary>
        /// Filled by FlushCache on the caller's side and drained by DBSaverFunc. Enqueueing and
        /// dequeueing happen under propsQueueLock.
        /// </summary>
        Queue<IComponent> propsQueue = new Queue<IComponent>();
        object propsQueueLock = new object();
        /// <summary>
        /// Used both as the size at which async calls flush compsCache and as the most items
        /// DBSaverFunc takes per batch.
        /// </summary>
        int maxCompsCacheSize = 10;
        /// <summary>
        /// Touched only by the async paths of CreatePosDB and CreateDbEntry and by FlushCache. It
        /// is not locked; only the queue is handed to the other thread.
        /// </summary>
        List<IComponent> compsCache = new List<IComponent>();
        ThreadSaver m_saver = null;

        /// <summary>
        /// Each new string gets index m_store.Count at insertion, so indexes run 0, 1, 2 and so on
        /// in first-seen order.
        /// </summary>
        public Dictionary<string, uint> m_store = new Dictionary<string, uint>();
        /// <summary>
        /// FlushCache copies the current entries into a StringDictComponent for the DB thread and
        /// then clears this dictionary.
        /// </summary>
        public Dictionary<uint, string> stringsCache = new Dictionary<uint, string>();
        StringDictComponent sd_comp = new StringDictComponent();
        /// <summary>
        /// When set, CreatePosDB and CreateDbEntry return at once, and AddString still assigns
        /// indexes but inserts nothing.
        /// </summary>
        bool _noComps = false;

        /// <summary>
        /// Blocks until m_saver.Init finishes on its own thread and rethrows any exception Init
        /// recorded. The background DB thread starts only when ThreadSaver.asyncSave is set.
        /// </summary>
        public Saver(string cytatec)
        {
            m_saver = new ThreadSaver(cytatec, this);
            _noComps = ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.NoComps);
            if(_noComps)
                amazon.lib.Log.Write("Saver : _noComps:{0}", _noComps);
            
            // Start and then Join makes the constructor synchronous even though Init runs on
            // another thread.
            Thread t = new Thread(m_saver.Init);
            t.Start();
            t.Join();
            if (m_saver.Exception != null)
                throw m_saver.Exception;
            if (ThreadSaver.asyncSave)
            {
                tDBSaver = new Thread(DBSaverFunc);
                tDBSaver.Start();
            }
        }
        // === async database saver ===
        public void DBSaverFunc()
        {
            int _cnt = 0;
            using (var w0 = new ralveto.Utils.LogStopwatch("DBSaverFunc"))
            {
                var cache = new List<IComponent>(maxCompsCacheSize);
                int limit = maxCompsCacheSize;
                var st = System.Diagnostics.Stopwatch.StartNew();
                long spent = 0;
                while (!dbSaverTerminate || propsQueue.Count > 0)
                {
                    lock (propsQueueLock)
                    {
                        while (propsQueue.Count > 0)
                        {
                            // The loop stops at the limit, and the next outer pass picks up the
                            // rest.
                            cache.Add(propsQueue.Dequeue());
                            if (cache.Count >= limit)
                                break;
                        }
                    }
                    if (cache.Count > 0)
                    {
                        long time0 = st.ElapsedMilliseconds;
                        try
                        {
                            foreach (var comp in cache)
                            {
                                // Counts components attempted, including ones in a batch that
                                // later throws.
                                _cnt++;
                                if (comp is vProp_Component)
                                {
                                    // Passing false forces the direct insert. With true, the
                                    // component would be buffered again into compsCache from this
                                    // thread.
                                    CreateDbEntry(comp as vProp_Component, false);
                                }
                                else if (comp is vPos_component)
                                {
                                    CreatePosDB(comp as vPos_component, false);

                                }
                                else if (comp is StringDictComponent)
                                {
                                    var sd = comp as StringDictComponent;
                                    // Each snapshot entry becomes one StringsDictionary row with
                                    // the same id and text.
                                    foreach (var kw in sd.cache)
                                        dbProps.Insert(new ralveto.db.StringsDictionary()
                                        {
                                            Id = kw.Key,
                                            Value = kw.Value,
                                        });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception ends the whole batch. The finally block then drops the
                            // components that were not written, and the loop moves on.
                            amazon.lib.Log.Write("Error at DBSaverFunc: {0}", ex.ToString());
                        }
                        finally
                        {
                            cache.Clear();
                        }
                        
                        var time1 = st.ElapsedMilliseconds;
                        time1 -= time0;
                        // Only time spent writing is accumulated, not time spent sleeping, and it
                        // is logged at exit.
                        spent += time1;
                    }
                    // Sleeps only when nothing is pending, so a backlog is drained without pauses.
                    if (propsQueue.Count == 0)
                        Thread.Sleep(10);
                }
                amazon.lib.Log.Write("DBSaverFunc: {0} components {1}", _cnt, ralveto.Utils.MillisecToString(spent));
            }
        }
        /// <summary>
        /// Carries a snapshot of string entries through the component queue. Its IComponent members
        /// throw, so only cache may be read, and DBSaverFunc reads only cache.
        /// </summary>
        class StringDictComponent : IComponent
        {
            public Dictionary<uint, string> cache = new Dictionary<uint, string>();
            public Guid Id { get { throw new NotImplementedException(); } }

            public vim.SceneObject m_Object { get { throw new NotImplementedException(); } }
            public ComponentType ComponentType { get { throw new NotImplementedException(); } }
            public IComponent Parent { get { throw new NotImplementedException(); } }
        }
        // === cytatec data manipulation ===
        public SQLite.SQLiteConnection dbProps { get; set; }
        /// <summary>
        /// In async mode the component is buffered and queued once maxCompsCacheSize is reached.
        /// Otherwise one ObjectsInSceneHierarchy row is inserted at once, which needs dbProps to be
        /// set. Row ids are Hash.Long of GUID strings, and the parent id is 0 when there is no
        /// parent.
        /// </summary>
        public void CreatePosDB(vPos_component pos, bool async)
        {
            if(_noComps)
                return;

            if (async)
            {
                compsCache.Add(pos);
                if (compsCache.Count >= maxCompsCacheSize)
                    FlushCache();
            }
            else
            {
                // This equals the Id row written by CreateDbEntry when data_prop_id is that
                // property component's Id, since both hash the GUID's string form.
                long _properties = (long)Hash.Long(pos.data_prop_id.ToGuid().ToString());
                var guid_id = pos.Id.ToString();
                var tab = new ralveto.db.ObjectsInSceneHierarchy()
                {
                    Guid = guid_id,
                    EvvirelId = (long)Hash.Long(guid_id),
                    ParentObject = pos.Parent == null ? 0 : (long)Hash.Long(pos.Parent.Id.ToString()),
                    Properties = _properties,
                    AuthoringToolId = pos.data_authoring_tool_id
                };
                dbProps.Insert(tab);
            }
        }
        /// <summary>
        /// In async mode the component is buffered like CreatePosDB. Otherwise it inserts one
        /// ObjectPropertiesHierarchy row, then one PropertyKeysValues row per Props entry, all
        /// sharing the hashed component id.
        /// </summary>
        public void CreateDbEntry(vProp_Component p, bool async)
        {
            if (_noComps)
                return;

            if (async)
            {
                compsCache.Add(p);
                if (compsCache.Count >= maxCompsCacheSize)
                    FlushCache();
            }
            else
            {
                var prop = new ralveto.db.ObjectPropertiesHierarchy()
                {
                    Id = (long)Hash.Long(p.Id.ToString()),
                    ParentProperties = p.Parent == null ? 0 : (long)Hash.Long(p.Parent.Id.ToString())
                };
                dbProps.Insert(prop);
                if (p.Props != null)
                {
                    foreach (var kv in p.Props)
                        dbProps.Insert(new ralveto.db.PropertyKeysValues()
                        {
                            Id = prop.Id,
                            GroupKeyId = kv.Value.Group,
                            KeyId = kv.Value.Key,
                            ValueId = kv.Value.Value
                        });
                }
            }
        }
        /// <summary>
        /// A null string is stored as the text "NULL". For example, "a" gives 0, "b" gives 1, and
        /// "a" again returns 0 with no insert. The insert for a new string runs on the caller's
        /// thread even when components are queued asynchronously.
        /// </summary>
        public uint AddString(string s, bool async)
        {
            if (s == null)
                s = "NULL";
            uint index;
            if (!m_store.TryGetValue(s, out index))
            {
                index = (uint)m_store.Count;
                m_store.Add(s, index);
                // The index is reserved even without a database, so indexes stay the same whether
                // or not rows are written.
                if(_noComps || dbProps == null)
                    return index;

                var str = new ralveto.db.StringsDictionary() { Id = index, Value = s };
                dbProps.Insert(str);
            }
            return index;
        }

        /// <summary>
        /// Looks up an index returned by AddString with a linear scan of m_store. An unknown index
        /// yields "NULL", the same text that a stored null maps to.
        /// </summary>
        public string GetString(uint hash)
        {
            string entry = null;
            entry = m_store.FirstOrDefault(it => it.Value == hash).Key;
            return entry != null ? entry : "NULL";
        }

        /// <summary>
        /// Queues buffered components plus, after them, a copy of pending strings, all within one
        /// lock. It is called when compsCache fills and from Close.
        /// </summary>
        void FlushCache()
        {
            if (stringsCache.Count > 0)
            {

                compsCache.Add(new StringDictComponent()
                {
                    cache = new Dictionary<uint, string>(stringsCache)
                });
                stringsCache.Clear();
            }
            if (compsCache.Count > 0)
            {
                lock (propsQueueLock)
                {
                    foreach (var it in compsCache)
                        propsQueue.Enqueue(it);
                }
                compsCache.Clear();
            }
        }

        // === cytatec data transfer ===
        public void WritePositionComponentToDB(IVIMEXP_Object cytatec_obj)
        {
            // Delegates directly to the ThreadSaver on the calling thread.
            m_saver.WritePosCompToDB(cytatec_obj);
        }

        public bool WriteSceneObjectInMainThread(IVIMEXP_Object cytatec_obj)
        {
            // The result is the flag that m_saver leaves in m_result_operation after the write,
            // read right after the call.
            m_saver.WriteSceneObject(cytatec_obj);
            return m_saver.m_result_operation;
        }
        public bool WriteSceneObject(IVIMEXP_Object cytatec_obj)
        {
            // Uses the same path as WriteSceneObjectInMainThread, on the calling thread.
            return WriteSceneObjectInMainThread(cytatec_obj);
        }

        /// <summary>
        /// Buffered components are flushed to the queue first. Then m_saver.Close runs on a joined
        /// thread with cancel as its argument. Last, the DB thread is told to stop and joined,
        /// which returns only after the queue has been drained.
        /// </summary>
        public void Close(bool cancel = false)
        {
            using (new ralveto.Utils.LogStopwatch("Saver.Close"))
            {
                FlushCache();
                Thread t = new Thread(m_saver.Close);
                t.Start(cancel);
                t.Join();

                if (tDBSaver != null)
                {
                    dbSaverTerminate = true;
                    tDBSaver.Join();
                }
            }
        }
    }

    /// <summary>
    /// A light component that defaults to a point light with intensity 20, range 10 and spot_angle
    /// Math.PI. Save ignores the writer and only appends data to sceneDef.components.
    /// </summary>
    public class vLight_Component : vim.IComponent, IVIMEXP_Object
    {
        public cytatec.Component data = new cytatec.Component()
        {
            type = cytatec.ComponentType.LIGHT,
            
            light_type = cytatec.Component.LightType.POINT,
            intensity = 20.0f,
            range = 10.0f,
            spot_angle = (float)(Math.PI),
        };


        public CYTATEC_TYPE CYTATEC_object_type { get { return CYTATEC_TYPE.LIGHT_COMPONENT; } }
        public ushort CYTATEC_object_version { get { return 1; } }

        /// <summary>
        /// The Id is stored in data.id, so setting it changes the exported record.
        /// </summary>
        public Guid Id
        {
            get { return data.id.ToGuid(); }
            set { data.id = (cytatec.Guid)value; }
        }
        public ComponentType ComponentType { get { return vim.ComponentType.Light; } }

        public IComponent Parent { get; set; }
        public SceneObject m_Object { get; set; }

        public bool Save(BinaryWriter writer, cytatec.SceneDef sceneDef)
        {
            if (sceneDef.components == null)
                sceneDef.components = new List<cytatec.Component>();
            sceneDef.components.Add(data);
            return true;
        }
    }
    /// <summary>
    /// The Id stays Guid.Empty until CalculateId derives it from the material's fields.
    /// </summary>
    public class SceneMaterial : IVIMEXP_Object
    {
        public cytatec.MaterialDesc data = new cytatec.MaterialDesc()
        {
            id = (cytatec.Guid)Guid.Empty
        };

        public CYTATEC_TYPE CYTATEC_object_type { get { return CYTATEC_TYPE.MATERIAL; } }
        public ushort CYTATEC_object_version { get { return 1; } }

        public Guid Id
        {
            get { return data.id.ToGuid(); }
            set { data.id = (cytatec.Guid)value; }
        }

        /// <summary>
        /// Materials with equal name, colours, map ids, roughness, transparency and offset get the
        /// same Id, because the hash goes in the first half of the GUID and 0 in the second.
        /// </summary>
        public void CalculateId()
        {
            this.Id = ralveto.Utils.LongToGUID(GetHash(), 0);
        }
        /// <summary>
        /// A null or empty name adds nothing, so those two cases hash the same. All other fields
        /// are appended as text in a fixed order.
        /// </summary>
        ulong GetHash()
        {
            var sb = new StringBuilder();
            if(data.name != null && data.name.Length > 0)
                sb.Append(data.name);
            sb.Append(data.diffuse_color.x);
            sb.Append(data.diffuse_color.y);
            sb.Append(data.diffuse_color.z);
            sb.Append(data.diffuse_map_id);
            sb.Append(data.bump_map_id);
            sb.Append(data.roughness);
            sb.Append(data.transparency);
            sb.Append(data.offset.x);
            sb.Append(data.offset.y);

            return Hash.Long(sb.ToString());
        }

        public bool Save(BinaryWriter writer, cytatec.SceneDef sceneDef)
        {
            if (sceneDef.materials == null)
                sceneDef.materials = new List<cytatec.MaterialDesc>();
            sceneDef.materials.Add(data);
            return true;
        }
    }

    /// <summary>
    /// A materials component that lists material GUIDs. Its Id is derived from that list by
    /// CalculateGuid.
    /// </summary>
    public class vMaterialLinker : vim.IComponent, IVIMEXP_Object
    {

        public cytatec.Component data = new cytatec.Component()
        {
            type = cytatec.ComponentType.MATERIALS,
            materials = new List<cytatec.Guid>()
        };

        /// <summary>
        /// A fixed GUID built from the hash of a constant string in its second half; CalculateGuid
        /// combines every linker Id with it.
        /// </summary>
        private static readonly Guid matLinkGuid = ralveto.Utils.LongToGUID(0, Hash.Long("MaterialLinkerComp"));

        public CYTATEC_TYPE CYTATEC_object_type { get { return CYTATEC_TYPE.MATERIAL_LINKER; } }
        public ushort CYTATEC_object_version { get { return 1; } }

        public Guid Id
        {
            get { return data.id.ToGuid(); }
            set { data.id = (cytatec.Guid)value; }
        }

        public ComponentType ComponentType { get { return vim.ComponentType.Materials; } }
        public IComponent Parent { get; set; }
        public SceneObject m_Object { get; set; }

        /// <summary>
        /// Concatenates the material GUID strings in list order and hashes them. So [A, B] and [B,
        /// A] give different Ids, and an empty list hashes the empty string.
        /// </summary>
        public Guid CalculateGuid()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var m in data.materials)
                sb.Append(m.ToGuid().ToString());
            ulong mats_hash = Hash.Long(sb.ToString());
            this.Id = ralveto.Utils.Combine(matLinkGuid, ralveto.Utils.LongToGUID(mats_hash, 0));
            return Id;
        }

        /// <summary>
        /// Returns false instead of throwing if adding to the scene lists fails.
        /// </summary>
        public bool Save(BinaryWriter writer, cytatec.SceneDef sceneDef)
        {
            try
            {
                if (sceneDef.components == null)
                    sceneDef.components = new List<cytatec.Component>();
                sceneDef.components.Add(data);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A face range given by a first face and a face count.
    /// </summary>
    public class MeshSurfaceDesc
    {
        public int FirstFace;
        public int FaceCount;
    }



    /// <summary>
    /// Holds mesh geometry as flat xyz triples with a lazily rebuilt bounding box. Save writes the
    /// vertex buffers to the stream and then drops Positions, Normals and UV0, so point access and
    /// CalculateGuid no longer work afterwards.
    /// </summary>
    public class vMesh : IVIMEXP_Object
    {
        #region data
        /// <summary>
        /// A null value means the box is stale; the bbox getter rebuilds it from Positions.
        /// </summary>
        public BoundingBoxXYZ _bbox = null;

        #endregion

        public cytatec.MeshDesc data = new cytatec.MeshDesc()
        {
            storage = new cytatec.StorageDef()
            {
            },
            surfaces = new List<cytatec.SurfaceDef>()
            {
            }
        };
        /// <summary>
        /// Three indexes per face; optimizePositions rebuilds this list, and Save writes it first.
        /// </summary>
        public List<uint> Indexes = new List<uint>();
        /// <summary>
        /// Kept private so that changes go through AddPoint, SetPositions, MutablePositions or
        /// OffsetMesh, which keep the bounding box consistent.
        /// </summary>
        List<double> Positions = new List<double>();
        public List<double> Normals = new List<double>();
        public List<double> UV0 = new List<double>();
        public List<double> Colors = new List<double>();
        public List<double> Tangents = new List<double>();
        public List<double> UV1 = new List<double>();

        public vMesh()
        {
            _bbox = new BoundingBoxXYZ();
        }

        public CYTATEC_TYPE CYTATEC_object_type { get { return CYTATEC_TYPE.MESH; } }
        public ushort CYTATEC_object_version { get { return 1; } }

        void ensureBBox()
        {
            // Rebuilds from every complete triple only when the box has been invalidated.
            if (_bbox == null)
            {
                _bbox = new BoundingBoxXYZ();
                for (int i = 0; i < NumPoints; i++)
                    _bbox.AddPoint(
                        Positions[i * 3 + 0],
                        Positions[i * 3 + 1],
                        Positions[i * 3 + 2]
                        );
            }
        }
        public BoundingBoxXYZ bbox
        {
            get
            {
                ensureBBox();
                return _bbox;
            }
        }

        /// <summary>
        /// Copies the other mesh's list, so later edits to either mesh are not shared.
        /// </summary>
        public void SetPositions(vMesh other)
        {
            ResetBBox();
            Positions = new List<double>(other.Positions);
        }

        /// <summary>
        /// The box is invalidated before the list is handed out, because the caller may change it.
        /// </summary>
        protected List<double> MutablePositions()
        {
            ResetBBox();
            return Positions;
        }

        public Vector3d GetPoint(int i, Vector3d v)
        {
            v.Set(Positions[i * 3 + 0], Positions[i * 3 + 1], Positions[i * 3 + 2]);
            return v;
        }
        /// <summary>
        /// Integer division ignores any trailing values that do not form a full triple.
        /// </summary>
        public int NumPoints { get { return Positions.Count / 3; } }

        /// <summary>
        /// With updateBox false, the box does not include the point until the box is reset and
        /// rebuilt.
        /// </summary>
        public void AddPoint(double x, double y, double z, bool updateBox = true)
        {
            Positions.Add(x);
            Positions.Add(y);
            Positions.Add(z);
            if (updateBox)
                bbox.AddPoint(x, y, z);
        }
        public void AddPoint(Vector3d v){ AddPoint(v.x, v.y, v.z); }
        
        /// <summary>
        /// Stays at its default until OffsetMesh stores the subtracted centre.
        /// </summary>
        public Vector3d vOffset { get; private set; }

        #region optimizer
        /// <summary>
        /// Expects three unindexed vertices per face in Positions. Each vertex is merged with a
        /// match within 1e-6 per axis among the last 50 unique positions, and the surface ranges
        /// are rewritten for the new Indexes. For example, two triangles sharing an edge turn 6
        /// vertices into 4, with Indexes 0,1,2,2,1,3. Duplicates further back than 50 entries are
        /// not merged.
        /// </summary>
        protected void optimizePositions()
        {
            Indexes.Clear();
            double eps_position = 1.0E-6;
            List<double> newPositions = new List<double>();

            foreach (var surf in data.surfaces)
            {
                int first_face = Indexes.Count / 3;
                for (int f = surf.first_face * 3; f < (surf.first_face + surf.face_count) * 3; f++)
                {
                    double x = this.Positions[f * 3 + 0];
                    double y = this.Positions[f * 3 + 1];
                    double z = this.Positions[f * 3 + 2];
                    int index = -1;
                    // The window starts at max(0, unique count - 50) and runs over all surfaces'
                    // positions, not just the current surface.
                    for (int e = newPositions.Count / 3 - 50 >= 0 ? newPositions.Count / 3 - 50 : 0; e < newPositions.Count / 3; e++)
                    {
                        if (Math.Abs(x - newPositions[e * 3 + 0]) < eps_position
                            && Math.Abs(y - newPositions[e * 3 + 1]) < eps_position
                            && Math.Abs(z - newPositions[e * 3 + 2]) < eps_position)
                        {
                            index = e;
                            break;
                        }
                    }
                    if (index >= 0)
                        Indexes.Add((uint)index);
                    else
                    {
                        newPositions.Add(x);
                        newPositions.Add(y);
                        newPositions.Add(z);
                        Indexes.Add((uint)(newPositions.Count - 3) / 3);
                    }
                }
                // The face count is unchanged because each vertex still yields one index; only
                // first_face shifts to the new numbering.
                surf.first_face = first_face;
                surf.face_count = Indexes.Count / 3 - first_face;
            }
            this.Positions = newPositions;
        }
        /// <summary>
        /// Does nothing here. optimizePositions is protected, so only derived types can run it.
        /// </summary>
        public virtual void PositionOptimizer()
        {
        }
        #endregion
        // ======================
        protected void Fix_Z_Fighting()
        {
            // The float literal widened to double is only approximately 0.002.
            double delta = 0.002f;
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int j = 0; j < Positions.Count / 3; j++)
            {
                min = min < this.Positions[j * 3 + 1] ? min : this.Positions[j * 3 + 1];
                max = max > this.Positions[j * 3 + 1] ? max : this.Positions[j * 3 + 1];
            }
            double flat_min = min - delta;
            double flat_max = max + delta;
            for (int j = 0; j < this.Positions.Count / 3; j++)
            {
                if (this.Positions[j * 3 + 1] == min)
                    this.Positions[j * 3 + 1] = flat_min;
                else if (this.Positions[j * 3 + 1] == max)
                    this.Positions[j * 3 + 1] = flat_max;
            }
        }

        // === FAR MESH PROCESSING ===
        private void OffsetMesh(Vector3d vc) {
            if(ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.Content))
                amazon.lib.Log.Write("Offset for far mesh : {0}", vc);
            vOffset = vc;
            ResetBBox();
            for (int index = 0; index < Positions.Count / 3; index++)
            {
                Positions[index * 3] -= vOffset.x;
                Positions[index * 3 + 1] -= vOffset.y;
                Positions[index * 3 + 2] -= vOffset.z;
            }
        }

        void ResetBBox()
        {
            _bbox = null;
        }
        /// <summary>
        /// 1e5, with its square 1e10. CheckFarMesh compares against
        /// ralveto.Utils.maxFarSceneDistScaledSquared.
        /// </summary>
        public const double maxFarSceneDist = 100000;
        public const double maxFarSceneDistSq = maxFarSceneDist * maxFarSceneDist;
        /// <summary>
        /// Recentres the mesh only when its box centre is beyond the squared threshold and its
        /// extent is within it. A far mesh that is too large is logged and left alone, and offset
        /// false never changes the mesh.
        /// </summary>
        public void CheckFarMesh(bool offset = true)
        {
            Vector3d vc = bbox.GetCenter();
            if (vc.LenghtSquared > ralveto.Utils.maxFarSceneDistScaledSquared)
            {
                Vector3d vr = bbox.GetExtent();
                if (vr.LenghtSquared > ralveto.Utils.maxFarSceneDistScaledSquared)
                {
                    amazon.lib.Log.Write("Mesh is far & its size is too large vc={0} vr={1}", Math.Sqrt(vc.LenghtSquared), Math.Sqrt(vr.LenghtSquared));
                    return;
                }
                if(offset)
                    OffsetMesh(vc);
            }
        }

        public Guid Id
        {
            get { return data.id.ToGuid(); }
            set { data.id = (cytatec.Guid)value; }
        }

        /// <summary>
        /// Hashes the positions, then the indexes and each surface's count and start, so identical
        /// geometry and surfaces give the same Id. It must run before Save, which sets Positions to
        /// null.
        /// </summary>
        public void CalculateGuid()
        {
            ulong hash1 = Hash.Long(Positions.ToArray());
            ulong hash2 = Hash.Long(Indexes.ToArray());
            foreach (var surf in data.surfaces)
            {
                hash2 = Hash.incLong(hash2, surf.face_count);
                hash2 = Hash.incLong(hash2, surf.first_face);
            }
            this.Id = ralveto.Utils.LongToGUID(hash1, hash2);
        }

        public bool Save(BinaryWriter writer, cytatec.SceneDef sceneDef)
        {
            // Normals are emptied before writing, so the normals block is written empty.
            Normals.Clear();
            
            try
            {
                if (sceneDef.meshes == null)
                    sceneDef.meshes = new List<cytatec.MeshDesc>();
                sceneDef.meshes.Add(data);
                // The stream position before the first buffer is recorded, so a reader can find
                // where this mesh's data starts.
                data.storage.offset = writer.BaseStream.Position;
                // The buffer order is Indexes, Positions, Colors, UV0, UV1, Normals, Tangents,
                // with doubles written as floats.
                Utils.WriteListUint(Indexes, writer);
                Utils.WriteListDoubleToFloat(Positions, writer);
                Utils.WriteListDoubleToFloat(Colors, writer);
                Utils.WriteListDoubleToFloat(UV0, writer);
                Utils.WriteListDoubleToFloat(UV1, writer);
                Utils.WriteListDoubleToFloat(Normals, writer);
                Utils.WriteListDoubleToFloat(Tangents, writer);
                // The box must be built before Positions is nulled, so bbox stays readable after
                // Save.
                ensureBBox();
                Positions = null;
                Normals = null;
                UV0 = null;
                return true;
            }
            catch (Exception ex)
            {
                // Any failure returns false, but data may already be in sceneDef.meshes and partly
                // written to the stream.
                return false;
            }
        }

        /// <summary>
        /// Returns true when every vertex lies within 0.05 of the first vertex's distance from the
        /// X-parallel axis through (diffY, diffZ), meaning the points lie on one cylinder. Empty
        /// positions throw on the first index access.
        /// </summary>
        public bool Roll_around_AxisX(double diffY, double diffZ)
        {
            double epsilon = 0.05;
            //calculate first point distance
            double radiusFirstPoint = Math.Sqrt(
                (Positions[1] - diffY) * (Positions[1] - diffY)
                + (Positions[2] - diffZ) * (Positions[2] - diffZ));
            for (int i = 0; i < Positions.Count / 3; i++)
            {
                double radius = Math.Sqrt(
                    (Positions[i * 3 + 1] - diffY) * (Positions[i * 3 + 1] - diffY)
                    + (Positions[i * 3 + 2] - diffZ) * (Positions[i * 3 + 2] - diffZ));
                if (Math.Abs(radius - radiusFirstPoint) > epsilon)
                    return false;
            }
            return true;
        }


        /// <summary>
        /// The same cylinder test as the X version, around a Y-parallel axis through (diffX,
        /// diffZ).
        /// </summary>
        public bool Roll_around_AxisY(double diffX, double diffZ)
        {
            double epsilon = 0.05;
            //calculate first point distance
            double radiusFirstPoint = Math.Sqrt(
                (Positions[0] - diffX) * (Positions[0] - diffX)
                + (Positions[2] - diffZ) * (Positions[2] - diffZ));
            for (int i = 0; i < Positions.Count / 3; i++)
            {
                double radius = Math.Sqrt(
                    (Positions[i * 3 + 0] - diffX) * (Positions[i * 3 + 0] - diffX)
                    + (Positions[i * 3 + 2] - diffZ) * (Positions[i * 3 + 2] - diffZ));
                if (Math.Abs(radius - radiusFirstPoint) > epsilon)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The same cylinder test around a Z-parallel axis through (diffX, diffY). For example,
        /// points at distances 2.00 and 2.04 from the axis pass, and 2.00 and 2.06 fail.
        /// </summary>
        public bool Roll_around_AxisZ(double diffX, double diffY)
        {
            double epsilon = 0.05;
            //calculate first point distance
            double radiusFirstPoint = Math.Sqrt(
                (Positions[0] - diffX) * (Positions[0] - diffX)
                + (Positions[1] - diffY) * (Positions[1] - diffY));
            for (int i = 0; i < Positions.Count / 3; i++)
            {
                double radius = Math.Sqrt(
                    (Positions[i * 3 + 0] - diffX) * (Positions[i * 3 + 0] - diffX)
                    + (Positions[i * 3 + 1] - diffY) * (Positions[i * 3 + 1] - diffY));
                if (Math.Abs(radius - radiusFirstPoint) > epsilon)
                    return false;
            }
            return true;
        }

    }
    /// <summary>
    /// An object descriptor that gets a new random Id per instance and starts with an empty
    /// component list. Save appends it to sceneDef.object_descs.
    /// </summary>
    public class vMeshObjDesc : vim.IVIMEXP_Object
    {
        public cytatec.ObjectDesc data = new cytatec.ObjectDesc()
        {
            components = new List<cytatec.Guid>(),

            id = (cytatec.Guid)System.Guid.NewGuid()
        };

        public CYTATEC_TYPE CYTATEC_object_type { get { return CYTATEC_TYPE.OBJECT_DESCRIPTOR; } }
        public ushort CYTATEC_object_version { get { return 1; } }

        public Guid Id
        {
            get { return data.id.ToGuid(); }
            set { data.id = (cytatec.Guid)value; }
        }

        public bool Save(BinaryWriter writer, cytatec.SceneDef sceneDef)
        {
            try
            {
                if (sceneDef.object_descs == null)
                    sceneDef.object_descs = new List<cytatec.ObjectDesc>();
                sceneDef.object_descs.Add(data);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

    }

    /// <summary>
    /// A placed mesh instance with a new random Id and unit scale. Its component list holds the
    /// property id and then the parent id, in that order.
    /// </summary>
    public class vMeshObject : vim.IVIMEXP_Object
    {
        public cytatec.MeshObject data = new cytatec.MeshObject()
        {
            components = new List<cytatec.Guid>(),
            scale = new cytatec.Vector3() { x = 1.0, y = 1.0, z = 1.0 },
            id = (cytatec.Guid)System.Guid.NewGuid()
        };

        public vMeshObject(cytatec.Guid _modId, cytatec.Guid _propId, vPos_component pos_component, Vector3d offset)
        {
            data.desc_id = _modId;
            // An empty property id is skipped, so the list may start with the parent id.
            if (!_propId.IsEmpty())
                this.data.components.Add(_propId);
            CopyFromPositionComponent(pos_component, offset);
        }

        public CYTATEC_TYPE CYTATEC_object_type { get { return CYTATEC_TYPE.MESH_OBJECT; } }
        public ushort CYTATEC_object_version { get { return 1; } }

        public Guid Id
        {
            get { return data.id.ToGuid(); }
            set { data.id = (cytatec.Guid)value; }
        }

        /// <summary>
        /// Applies offset through MultVector3d when given, and takes rotation through its Copy
        /// method, leaving null as null. The parent id comes from the original component, not the
        /// offset one. Each call appends the parent id again rather than replacing it.
        /// </summary>
        public void CopyFromPositionComponent(vPos_component pos, Vector3d offset)
        {
            var p = pos;
            if (offset != null)
                p = vPos_component.MultVector3d(pos, offset);
            data.rotation = p.data_rotation == null ? null : p.data_rotation.Copy();
            data.position = p.data_position;
            if (pos.Parent != null && pos.Parent.Id != Guid.Empty)
            {
                data.components.Add((cytatec.Guid)pos.Parent.Id);
            }

            // Matches the EvvirelId that CreatePosDB writes for the same component, since both
            // hash the GUID string; an empty Id gives 0.
            data.poscomp_id = (long)(pos.Id == Guid.Empty ? 0 : Hash.Long(pos.Id.ToString()));
        }

        /// <summary>
        /// Returns false instead of throwing if adding to sceneDef.objects fails.
        /// </summary>
        public bool Save(BinaryWriter writer, cytatec.SceneDef sceneDef)
        {
            try
            {
                if (sceneDef.objects == null)
                    sceneDef.objects = new List<cytatec.MeshObject>();
                sceneDef.objects.Add(data);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
