/*
 * Holds the ids of a scene object, its position and property components, node type and family id.
 */
using System;

using cytatec;
using ralveto.db;

namespace vim.Cytatec2
{
    public class SceneObject
    {
        public Guid Id { get; set; }
        public Guid PropId { get; set; }
        public vPos_component pos { get; set; }
        public vProp_Component prop { get; set; }
        public NodeType NodeType;
        public Guid PosId { get; set; }
        public Guid FamilyId = Guid.Empty;
    }
}
