
/*
 * Links a light map texture id with an offset and scale.
 */
namespace ralveto.description
{
    public class LightMap
    {
        public int lightMapTextureId;
        public Vector2 offset;
        public Vector2 scale;
    }
}
