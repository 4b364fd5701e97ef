/*
 * Property component holding group/key/value triples of uint ids in a SortedDictionary, linked to
 * an optional parent component. Its id is a plain field with no derivation. Save flattens the
 * triples into data.props in ascending dictionary-key order and appends the Component record to
 * sceneDef.components without writing to the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace vim.Cytatec2
{
#pragma warning disable 0649

    /// <summary>
    /// One property entry; Save copies all three fields into an EntryUIntUInt.
    /// </summary>
    public struct GroupKeyValue
    {
        public uint Group;
        public uint Key;
        public uint Value;
        public GroupKeyValue(uint group, uint key, uint value)
        { Group = group; Key = key; Value = value; }
    }
    public class vProp_Component : IComponent, IVIMEXP_Object
    {
        public cytatec.Component data = new cytatec.Component() { type=cytatec.ComponentType.PROPS };
        /// <summary>
        /// The dictionary key only orders the entries and is not saved; only the Group, Key and
        /// Value of each entry are.
        /// </summary>
        public SortedDictionary<uint, GroupKeyValue> Props = new SortedDictionary<uint, GroupKeyValue>();
        public vProp_Component()
        {
        }

        #region IVIMEXP Object
        public CYTATEC_TYPE CYTATEC_object_type
        {
            get
            {
                return CYTATEC_TYPE.PROP_COMPONENT;
            }
        }
        public ushort CYTATEC_object_version
        {
            get
            {
                return 1;
            }
        }
        #endregion

        #region IComponent realisation
        public SceneObject m_Object { get; set; }
        public Guid Id
        {
            get
            {
              return this.data.id.ToGuid();
            }

            set { this.data.id = value; }
        }

        public ComponentType ComponentType { get { return vim.ComponentType.Props; } }

        IComponent parent;
        /// <summary>
        /// Assigning stores the parent's id in data.parent_id, or an empty Guid for null. Reading
        /// value.Id may compute and lock a position component's id.
        /// </summary>
        public IComponent Parent { get { return this.parent; } set { this.parent = value; data.parent_id = value == null ? new Guid() : value.Id; } }

        // This component's children
        public List<vProp_Component> Childs { get; set; }
        #endregion

        #region IVIMEXP Object
        /// <summary>
        /// data.props is rebuilt from Props every time, so the saved component carries the
        /// current entries.
        /// </summary>
        public bool Save(BinaryWriter writer, cytatec.SceneDef sceneDef)
        {
            try
            {
                if (sceneDef.components == null) sceneDef.components = new List<cytatec.Component>();
                data.props = new List<cytatec.EntryUIntUInt>();
                foreach (var kv in Props)
                    data.props.Add(new cytatec.EntryUIntUInt() { group = kv.Value.Group, key = kv.Value.Key, value = kv.Value.Value });
                sceneDef.components.Add(this.data);
            }
            catch (Exception) { return false; }
            return true;
        }
        #endregion


    }
}
