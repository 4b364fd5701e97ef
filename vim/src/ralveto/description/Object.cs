
/*
 * Scene object record: id, category, mesh reference, transform as a rotation matrix, position and
 * scale, a string descriptor map, ambientCube colors and lightMaps. Two static mappings turn the
 * category into a display name and into an integer layer.
 */
namespace ralveto.description
{
    public class Object
    {
        public int id;
        public Type objectType;
        public int meshId;
        public Matrix3x3 rotation;
        public Vector3 position;
        public Vector3 scale;
        public System.Collections.Generic.IDictionary<string, string> descriptor;
        public Color[] ambientCube;
        public LightMap[] lightMaps;

        /// <summary>
        /// Values are implicit, from TOPOGRAPHY = 0 to ANOTHER = 15; reordering them changes the
        /// stored numbers and which categories map to layer 9.
        /// </summary>
        public enum Type
        {
            TOPOGRAPHY, WALLS, FLOORS, CEILINGS, ROOFS, PADS, STAIRS, COLUMNS, RAILINGS, DOORS, WINDOWS, FURNITURE, PLANTING, ENTOURAGE, ACCESSORIES, ANOTHER
        }

        /// <summary>
        /// Each defined category maps to its title-case name; "Unknown" is returned only for values
        /// outside the enum, such as (Type)16.
        /// </summary>
        public static string type2string(Type value)
        {
            switch(value)
            {
                case (Type.TOPOGRAPHY): return "Topography";
                case (Type.WALLS): return "Walls";
                case (Type.FLOORS): return "Floors";
                case (Type.CEILINGS): return "Ceilings";
                case (Type.ROOFS): return "Roofs";
                case (Type.PADS): return "Pads";
                case (Type.STAIRS): return "Stairs";
                case (Type.COLUMNS): return "Columns";
                case (Type.RAILINGS): return "Railings";
                case (Type.DOORS): return "Doors";
                case (Type.WINDOWS): return "Windows";
                case (Type.FURNITURE): return "Furniture";
                case (Type.PLANTING): return "Planting";
                case (Type.ENTOURAGE): return "Entourage";
                case (Type.ACCESSORIES): return "Accessories";
                case (Type.ANOTHER): return "Another";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// The first nine categories, TOPOGRAPHY to RAILINGS, give 9; DOORS onward and any
        /// out-of-range value give 8. For example, STAIRS gives 9 and WINDOWS gives 8.
        /// </summary>
        public static int type2ObjectLayer(Type value)
        {
            switch (value)
            {
                case (Type.TOPOGRAPHY): return 9;
                case (Type.WALLS): return 9;
                case (Type.FLOORS): return 9;
                case (Type.CEILINGS): return 9;
                case (Type.ROOFS): return 9;
                case (Type.PADS): return 9;
                case (Type.STAIRS): return 9;
                case (Type.COLUMNS): return 9;
                case (Type.RAILINGS): return 9;
                case (Type.DOORS): return 8;
                case (Type.WINDOWS): return 8;
                case (Type.FURNITURE): return 8;
                case (Type.PLANTING): return 8;
                case (Type.ENTOURAGE): return 8;
                case (Type.ACCESSORIES): return 8;
                case (Type.ANOTHER): return 8;
                default: return 8;
            }
        }
    }
}
