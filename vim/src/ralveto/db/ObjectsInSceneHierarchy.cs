using System;
using SQLite;

namespace ralveto.db
{
    /// <summary>
    /// One row per object or instance; EvvirelId and Properties both hold the hashed id, so
    /// property rows are found by that same key.
    /// </summary>
    public class ObjectsInSceneHierarchy
    {
        public long EvvirelId { get; set; }
        public string Guid { get; set; }

        /// <summary>
        /// Hashed id of the containing object; left at zero when no parent is known.
        /// </summary>
        public long ParentObject { get; set; }

        public long Properties { get; set; }
        public string AuthoringToolId { get; set; }
    }

    /// <summary>
    /// Links a hashed object id to the hashed id of the object it was instanced from.
    /// </summary>
    public class ObjectPropertiesHierarchy
    {
        public long Id { get; set; }

        public long ParentProperties { get; set; }
    }
}
