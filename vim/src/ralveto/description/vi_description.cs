/*
 * Plain data structs for a scene description: a Surface ties an index list to a material id with
 * area and volume figures, a Lod holds per-vertex arrays at a distance, and Environment holds
 * lighting, sky, date, time, location and camera settings.
 */
namespace ralveto.description
{
    public struct Surface
    {
        public int id;
        public int materialId;
        public int[] indices;
        public float square;
        public float volume;
    }

    /// <summary>
    /// Its array fields are references, so copying a Lod copies the references and both copies
    /// share the same vertex data; surfacesCount is only a count.
    /// </summary>
    public struct Lod
    {
        public int id;
        public float distance;
        public Vector3[] vertices;
        public Vector3[] colors;
        public Vector2[] uv1;
        public Vector2[] uv2;
        public Vector3[] normals;
        public Vector4[] tangents;
        public int surfacesCount;
    }

    public struct Environment
    {
        public enum LightingType
        {
            NONE,
            AMBIENT_MAP,
            LIGHT_MAP
        }

        public LightingType type;
        public string skyBoxName;
        public bool drawSunAndMoon;
        public int[] skyBoxTexturesId;
        public int month;
        public int day;
        public int hour;
        public int minutes;
        public int latitude;
        public int rotation;
        public Vector3 cameraPosition;
        public Vector3 cameraForward;
        public Vector3 cameraUp;
        public string revitFileName;
        public string exportedFileName;
        public bool processedInProducer;
    }
}
