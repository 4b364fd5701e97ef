/*
 * Plain material record: identity, type and flag enums, colors, scalar shading values, texture map
 * ids and a texture transform made of angle, offset and scale.
 */
using System;

namespace ralveto.description
{

    public class Material
    {
        public int id;
        public string name;
        public string authorName;
        public MaterialType materialType;
        public MaterialFlags flags;
        public bool backfaceCulling;
        public NormalMapType normalmapType;
        public Color diffuse;
        public Color specular;
        public float glossness;
        public float transparency;
        public float alphaTestValue;
        public float bumpAmount;
        public int diffuseMapId;
        public int specularMapId;
        public int bumpMapId;
        public float angle;
        public Vector2 offset;
        public Vector2 scale;

        /// <summary>
        /// Bits combine, so AlphaTest|AlphaBlend is 3. Opaque is 0, meaning no bits are set, and
        /// HasFlag(Opaque) is true for every value.
        /// </summary>
        [Flags]
        public enum MaterialFlags
        {
            Opaque = 0,
            AlphaTest = 1,
            AlphaBlend = 2,
            Additive = 4
        }

        /// <summary>
        /// Only GENERIC is numbered explicitly; the rest follow in order up to GRASS_HIGH = 17, so
        /// inserting a member shifts the numbers of all later ones.
        /// </summary>
        public enum MaterialType
        {
            GENERIC = 0,
            CERAMIC,
            CONCRETE,
            DECAL,
            GLAZING,
            HARDWOOD,
            MASONRYCMU,
            METAL,
            MIRROR,
            PLASTICVINYL,
            SOLIDGLASS,
            STONE,
            WALLPAINT,
            WATER,
            UNKNOWN,
            GRASS_LOW,
            GRASS_MID,
            GRASS_HIGH
        }

        public enum NormalMapType
        {
            Unknown = 0,
            Heightmap = 1,
            Normalmap = 2
        }
    }
}
