/*
 * Defines the shared vocabulary of the Cytatec2 scene format: a ushort record kind, uint object
 * categories, material and node kinds, transform bit flags and two interfaces. An IVIMEXP_Object
 * reports its CYTATEC_TYPE and a ushort version and writes itself to a BinaryWriter together with
 * a cytatec.SceneDef. An IComponent links a Guid-identified component to a SceneObject and to a
 * parent IComponent.
 */
using System;
using System.IO;

namespace vim.Cytatec2
{
    public enum ObjectType : uint
    {
        TOPOGRAPHY, // Site
        WALL,
        FLOORS, // Floor
        CEILINGS, // Ceiling
        ROOFS, // RoofSoffit
        PADS,
        STAIRS,
        COLUMNS,
        RAILINGS,
        DOORS,
        WINDOWS,
        FURNITURE,
        PLANTING,
        ENTOURAGE,
        ACCESSORIES,
        ANOTHER,
        LIGHTS,

        /// <summary>
        /// Named kinds run from TOPOGRAPHY 0 to LIGHTS 16, and this member takes the largest uint
        /// value, far outside that range.
        /// </summary>
        OT_FORCE_INT32 = 0xffffffff
    };


    public enum MaterialType
    {
        GENERIC,
        CERAMIC,
        CONCRETE,
        DECAL,
        GLAZING,
        WOOD,
        MASONRYCMU,
        METAL,
        MIRROR,
        PLASTIC,
        GLASS,
        STONE,
        PAINT,
        WATER,
        UNKNOWN,
        GRASS_LOW,
        GRASS_MID,
        GRASS_HIGH
    };

    public enum NodeType
    {
        None,
        File,
        Layer,
        Collection,
        CompositeObject,
        Insert,
        Geometry,
        Light,
        Block
    }

    public interface IComponent
    {
        Guid Id { get; }

        SceneObject m_Object { get; }

        ComponentType ComponentType { get; }
    
        IComponent Parent { get; }
    }

#region cytatec2

    /// <summary>
    /// Members are single bits that combine with OR, so POSITION | SCALE is 5 and NONE is 0.
    /// </summary>
    [Flags]
    internal enum Flags
    {
        NONE = 0 << 0,

        POSITION    = 1 << 0,
        ROTATION    = 1 << 1,
        SCALE       = 1 << 2,
        PARENT      = 1 << 3,

        PROPS       = 1 << 4,
        TRANSLATION_AS_ORIGIN = 1 << 5,
    }

    /// <summary>
    /// Values are implicit, from HEADER 0 to PAHSES 14, so inserting a member in the middle
    /// renumbers every later one.
    /// </summary>
    public enum CYTATEC_TYPE : ushort
    {
        HEADER,
        SCENE_DESCRIPTOR,
        TEXTURE,
        MATERIAL,
        MESH,
        LEVEL,
        OBJECT_DESCRIPTOR,
        MESH_OBJECT,
        GRID,
        POS_COMPONENT,
        PROP_COMPONENT,
        STRING_DICTIONARY,
        LIGHT_COMPONENT,
        MATERIAL_LINKER,
        PAHSES
    };

    public interface IVIMEXP_Object
    {
        CYTATEC_TYPE CYTATEC_object_type { get; }

        ushort CYTATEC_object_version { get; }

        bool Save(BinaryWriter writer, cytatec.SceneDef sceneDef);
    }
#endregion
}
