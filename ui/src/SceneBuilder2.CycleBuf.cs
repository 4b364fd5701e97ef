using UnityEngine;

public sealed partial class SceneBuilder2
{
    /// <summary>
    /// The budget of the streaming buffers: the read buffers of textures and the vertex and index
    /// arrays of LODs are taken from it (Init sets its size in bytes) and given back when freed. An
    /// allocation that does not fit fails, so the streaming keeps the objects it has and retries
    /// later.
    /// </summary>
    private static class CycleBuf
    {
        private static readonly object sync = new object();
        private static long capacity;
        private static long used;

        public static void Init(long size)
        {
            lock (sync)
            {
                capacity = size;
                used = 0;
            }
        }

        /// <summary>
        /// Forgets all allocations (the scene that held them is closed).
        /// </summary>
        public static void Reset()
        {
            lock (sync)
                used = 0;
        }

        private static bool Take(long size)
        {
            lock (sync)
            {
                if (used + size > capacity)
                    return false;
                used += size;
                return true;
            }
        }

        private static void Give(long size)
        {
            lock (sync)
                used = System.Math.Max(0, used - size);
        }

        public static bool AllocTextureBuf(TextureMem texture, int size)
        {
            if (!Take(size))
                return false;
            texture.buffer = new byte[size];
            return true;
        }

        public static void FreeTextureBuf(TextureMem texture)
        {
            if (texture.buffer == null)
                return;
            Give(texture.buffer.Length);
            texture.buffer = null;
        }

        public static bool AllocLodBuf(MeshMem.LodBuf lod, vim.LodDef def)
        {
            if (lod.vertices != null)
                return true;
            if (!Take(lod.memBuf))
                return false;
            int count = def.verticesCount;
            lod.vertices = new UnityEngine.Vector3[count];
            lod.colors = def.exist_colors ? new Color32[count] : null;
            lod.uvs1 = def.exist_uv1 ? new UnityEngine.Vector2[count] : null;
            lod.uvs2 = def.exist_uv2 ? new UnityEngine.Vector2[count] : null;
            lod.normals = def.exist_normals ? new UnityEngine.Vector3[count] : null;
            lod.tangents = def.exist_tangents ? new UnityEngine.Vector4[count] : null;
            lod.lights = def.exist_lights ? new Color32[count] : null;
            lod.surfaces = new int[def.surfaces.Count][];
            for (int i = 0; i < def.surfaces.Count; i++)
                lod.surfaces[i] = new int[def.surfaces[i].indicesCount];
            return true;
        }

        public static void FreeLodBuf(MeshMem.LodBuf lod)
        {
            if (lod.vertices == null)
                return;
            Give(lod.memBuf);
            lod.vertices = null;
            lod.colors = null;
            lod.uvs1 = null;
            lod.uvs2 = null;
            lod.normals = null;
            lod.tangents = null;
            lod.lights = null;
            lod.surfaces = null;
        }
    }
}
