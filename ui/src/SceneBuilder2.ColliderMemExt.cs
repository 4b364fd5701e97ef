using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

// The half of SceneBuilder2 that the tree lacks: the delegate fields behind its static events,
// the collider queries of ColliderMem, and two small helpers. Written from their callers in
// SceneBuilder2*.cs.
public sealed partial class SceneBuilder2
{
    // Backing fields of the static events (SceneBuilder2.GeometryAndEvents.cs, SceneBuilder2.OpenAndClipping.cs). MaterialMem
    // raises unityMaterialCreated/unityMaterialDestroyed when its Unity material is replaced
    // (SceneBuilder2.MaterialMeshAndHashMap.cs).
    private static Action<Material> unityMaterialCreated;
    private static Action<Material> unityMaterialDestroyed;
    private static Action<Mesh> unityMeshCreated;
    private static Action<Mesh> unityMeshDestroyed;
    private static Action<ObjectDef, Mesh, MaterialDef[], TextureDef[]> objectUpdatedByUnityMesh;
    private static Action<bool> clippingChanging;
    private static Action clippingModeChanged;

    // Names under which the LOD and object code raises the mesh events.
    private static Action<Mesh> mesh_created { get { return unityMeshCreated; } }
    private static Action<Mesh> mesh_destroyed { get { return unityMeshDestroyed; } }
    private static Action<ObjectDef, Mesh, MaterialDef[], TextureDef[]> mesh_loaded { get { return objectUpdatedByUnityMesh; } }

    /// <summary>
    /// Layer key of an object for GetLayersObjectList: its semantic type when the scene has
    /// semantic types, otherwise its object type. Set on first use.
    /// </summary>
    private Func<ObjectColliderMem, bool, int> getLayerTypeOrSemantic;

    /// <summary>
    /// Line where two planes meet, as a ray with a unit direction. False when the planes are
    /// parallel (or nearly so), as there is then no single line.
    /// </summary>
    private static bool intersectPlanes(Plane p1, Plane p2, ref Ray ray)
    {
        Vector3 n1 = p1.normal, n2 = p2.normal;
        Vector3 dir = Vector3.Cross(n1, n2);
        float det = dir.sqrMagnitude;
        if (det < 1e-10f)
            return false;
        // Unity planes are n·x + d = 0. The point on the line nearest the origin is
        // ((-d1) n2 - (-d2) n1) x dir / |dir|^2.
        Vector3 point = Vector3.Cross(-p1.distance * n2 + p2.distance * n1, dir) / det;
        ray = new Ray(point, dir.normalized);
        return true;
    }

    public partial class ColliderMem
    {
        // Layout of _intersectArgs.floats shared with the native collider (StreamVIM):
        // [0..2] segment start / capsule top, [3..5] segment end / capsule bottom, [6] capsule radius,
        // [7..9] hit normal / nearest point on the mesh, [10..12] nearest point on the capsule,
        // [13] 1 when the hit triangle faces away, [14..22] the three corners of the hit triangle.
        private const int ArgsFloats = 23;

        /// <summary>Raw collider data kept pinned when it had to be read in managed code.</summary>
        private GCHandle _dataHandle;

        private static float[] IntersectArgs()
        {
            if (!_intersectHandleInited)
            {
                _intersectArgs = new Collider_IntersectNearest_Args { floats = new float[ArgsFloats] };
                _intersectHandle = GCHandle.Alloc(_intersectArgs.floats, GCHandleType.Pinned);
                _intersectHandleInited = true;
            }
            return _intersectArgs.floats;
        }

        private static void Put(float[] f, int at, Vector3 v)
        {
            f[at] = v.x; f[at + 1] = v.y; f[at + 2] = v.z;
        }

        private static Vector3 Get(float[] f, int at)
        {
            return new Vector3(f[at], f[at + 1], f[at + 2]);
        }

        /// <summary>
        /// Reads the collider's triangles and BVH into the native object. With file mapping the
        /// data is already bound (SceneBuilder2.FileMap_Map), so only the state changes.
        /// </summary>
        public void Load(SceneBuilder2 SB)
        {
            if (loaded || error || bvhPtr == IntPtr.Zero)
                return;
            if (SB.fileMap_isUsed)
            {
                loaded = true;
                return;
            }
            lock (SB.unloadCollidersMonitor)
            {
                bool ok;
                lock (SB.storage.UpdateMonitor)
                {
                    string path;
                    long offset;
                    if (SB.getSharedFile(SB, def.storage.blob_index, (int)def.storage.lenght, out path, out offset))
                    {
                        ok = SceneBuilder_Collider_LoadData(bvhPtr, SB.sharedFileStream.Handle, offset + def.storage.offset, (int)def.storage.lenght);
                    }
                    else
                    {
                        var data = new byte[def.storage.lenght];
                        using (Stream str = SB.storage.OpenEntry(SB.getBlobPath(def.storage.blob_index)))
                        {
                            str.Position = def.storage.offset;
                            int read = 0;
                            while (read < data.Length)
                            {
                                int n = str.Read(data, read, data.Length - read);
                                if (n <= 0) break;
                                read += n;
                            }
                        }
                        if (_dataHandle.IsAllocated)
                            _dataHandle.Free();
                        _dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
                        SceneBuilder_Collider_SetData(bvhPtr, _dataHandle.AddrOfPinnedObject(), 0, data.Length);
                        ok = true;
                    }
                }
                if (!ok)
                {
                    error = true;
                    UnityEngine.Debug.LogWarning("Error reading collider from blob " + def.storage.blob_index);
                    return;
                }
                lock (SB.strategy_lock_mem)
                {
                    SB.strategy_cur_mem_colliders += memUsage;
                    SB.strategy_cur_mem += memUsage;
                }
                loaded = true;
            }
        }

        /// <summary>Creates the native collider and loads it at once (scenes loaded whole).</summary>
        public void LoadAndCreate()
        {
            if (bvhPtr == IntPtr.Zero && !PreCreate())
                return;
            InitUseCounter();
            Use();
            Load(SceneBuilder2.THIS);
        }

        /// <summary>
        /// Fraction along source→target of the nearest triangle hit, or 0 and below for none.
        /// normal and backface describe the hit triangle.
        /// </summary>
        public float Intersect(Vector3 source, Vector3 target, ref Vector3 normal, ref bool backface)
        {
            if (bvhPtr == IntPtr.Zero || error)
                return -1f;
            lock (typeof(ColliderMem))
            {
                var f = IntersectArgs();
                Put(f, 0, source);
                Put(f, 3, target);
                float fraction = SceneBuilder_Collider_Intersect(bvhPtr, _intersectHandle.AddrOfPinnedObject());
                if (fraction > 0)
                {
                    normal = Get(f, 7);
                    backface = f[13] != 0;
                }
                return fraction;
            }
        }

        /// <summary>Corners, in mesh space, of the triangle found by the last Intersect.</summary>
        public void GetIntersectTriangle(ref Vector3 v0, ref Vector3 v1, ref Vector3 v2)
        {
            if (bvhPtr == IntPtr.Zero)
                return;
            lock (typeof(ColliderMem))
            {
                var f = IntersectArgs();
                SceneBuilder_Collider_GetIntersectTriangle(bvhPtr, _intersectHandle.AddrOfPinnedObject());
                v0 = Get(f, 14);
                v1 = Get(f, 17);
                v2 = Get(f, 20);
            }
        }

        /// <summary>
        /// Nearest points between the mesh and the capsule cUp–cDown of radius r; false when the
        /// mesh is farther than r.
        /// </summary>
        public bool Nearest(Vector3 cUp, Vector3 cDown, float r, ref Vector3 onMesh, ref Vector3 onCapsule)
        {
            if (bvhPtr == IntPtr.Zero || error)
                return false;
            lock (typeof(ColliderMem))
            {
                var f = IntersectArgs();
                Put(f, 0, cUp);
                Put(f, 3, cDown);
                f[6] = r;
                if (!SceneBuilder_Collider_Nearest(bvhPtr, _intersectHandle.AddrOfPinnedObject()))
                    return false;
                onMesh = Get(f, 7);
                onCapsule = Get(f, 10);
                return true;
            }
        }

        /// <summary>
        /// The collider's vertices and triangle indices in mesh space (empty arrays while it is
        /// not loaded).
        /// </summary>
        public void GetMeshTriangles(out Vector3[] vertices, out int[] triangles)
        {
            vertices = new Vector3[0];
            triangles = new int[0];
            if (bvhPtr == IntPtr.Zero || error || !(loaded || SceneBuilder2.THIS.fileMap_isUsed))
                return;
            int indices = 0;
            for (int i = 0; i < def.surfaces.Count; i++)
                indices += def.surfaces[i].indicesCount;
            var args = new Collider_GetMesh_Args
            {
                vertices = new Vector3[def.verticesCount],
                surface = new int[indices]
            };
            GCHandle handle = GCHandle.Alloc(args, GCHandleType.Pinned);
            bool ok;
            try
            {
                ok = SceneBuilder_Collider_GetMesh(bvhPtr, handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
            if (!ok)
                return;
            vertices = args.vertices;
            triangles = args.surface;
        }

        /// <summary>
        /// A Unity mesh of the collider's triangles (used for highlighting), or null while the
        /// collider is not loaded. The caller owns and destroys it.
        /// </summary>
        public Mesh CreateMesh()
        {
            Vector3[] vertices;
            int[] triangles;
            GetMeshTriangles(out vertices, out triangles);
            if (triangles.Length == 0)
                return null;
            var mesh = new Mesh();
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
