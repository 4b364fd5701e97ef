/*
 * Position component of a scene node: a translation plus an optional 3x3 rotation, relative to an
 * optional parent component. Its id is derived on first read from the transform, prop id,
 * authoring tool id and parent id, and the component is then locked so the id cannot be
 * recomputed. Transform helpers compose a component with its ancestors to get an absolute
 * position. Save only appends the underlying Component record to sceneDef.components and writes
 * nothing to the stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace vim.Cytatec2
{
#pragma warning disable 0649

    public class vPos_component : IComponent, IVIMEXP_Object
    {
        protected cytatec.Component data = new cytatec.Component() { type = cytatec.ComponentType.POS };

        private bool locked = false;

        public vPos_component()
        { }
        /// <summary>
        /// Copies rotation and position only. Id, prop id, authoring tool id and parent are left
        /// unset, so the copy gets its own id when first read.
        /// </summary>
        public vPos_component(vPos_component other)
        {
            this.data.rotationD = (other.data.rotationD == null) ? null : other.data.rotationD.Copy();
            this.data.position = other.data.position;
        }

        /// <summary>
        /// A fixed Guid made by hashing a constant label. CalculateGuid mixes it in together with
        /// the parent's id when a parent exists.
        /// </summary>
        static readonly Guid parentPosGuid = ralveto.Utils.LongToGUID(Hash.Long("ParentPosComp"), 0);

        #region IVIMEXP Object
        public CYTATEC_TYPE CYTATEC_object_type
        {
            get
            {
                return CYTATEC_TYPE.POS_COMPONENT;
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

        public bool Locked
        {
            get { return this.locked; }
        }
       public void Lock() { this.locked = true; }
        /// <summary>
        /// The first read with an empty id computes the id and locks the component. Every input to
        /// the id must therefore be set before that first read, including through Parent, because
        /// assigning a component as a parent reads its Id. If Lock was called while the id is still
        /// empty, this read throws.
        /// </summary>
        public Guid Id
        {
            get
            {
                if (this.data.id.IsEmpty())
                {
                    CalculateGuid();
                    this.Lock();
                }
                return this.data.id.ToGuid();
            }

            set
            {
                this.data.id = value;
            }
        }
        public cytatec.Guid data_prop_id { get { return this.data.prop_id; } set { this.data.prop_id = value; } }
        public NodeType NodeType { get; set; }
        public string data_authoring_tool_id { get { return this.data.authoring_tool_id; } set { data.authoring_tool_id = value; } }
        public cytatec.Vector3d data_position { get { return this.data.position; } }
        public cytatec.Matrix3x3d data_rotation { get { return this.data.rotationD; } }
        public ComponentType ComponentType { get { return vim.ComponentType.Pos; } }

        public SceneObject m_Object { get; set; }

        // This component's parent
        IComponent parent;
        /// <summary>
        /// Assigning a parent stores its id in data.parent_id, or an empty Guid for null. This
        /// reads value.Id, so it may compute and lock the parent's id.
        /// </summary>
        public IComponent Parent { get { return this.parent; } set { this.parent = value; this.data.parent_id = (value == null) ? new Guid() : value.Id; } }

        // This component's children
        public List<vPos_component> Childs { get; set; }
        #endregion
        /// <summary>
        /// Hashes position and rotation, then folds in the prop id and the hashed authoring tool id
        /// when they are present. Last it folds in the parent's id through parentPosGuid, so the
        /// parent's identity becomes part of the result. An empty result is only logged.
        /// </summary>
        private void CalculateGuid()
        {
            if (this.Locked) throw new InvalidOperationException("vPos_component.CalculateGuid for locked");
            Guid posGuid = cytatec.Utils.CalculatePosGuid(this.data.position, this.data.rotationD);
            Guid guid = posGuid;
            if (!this.data.prop_id.IsEmpty())
                guid = ralveto.Utils.Combine(guid, this.data.prop_id.ToGuid());
            if (!string.IsNullOrEmpty(this.data_authoring_tool_id))
                guid = ralveto.Utils.Combine(guid, ralveto.Utils.LongToGUID(Hash.Long(this.data_authoring_tool_id), 0));

            if (this.Parent != null)
                this.Id = ralveto.Utils.Combine(guid, parentPosGuid, this.Parent.Id);
            else
                this.Id = guid;
            if (this.Id == System.Guid.Empty) amazon.lib.Log.Write("PositionComponent : Guid is empty");
        }

        // Transform from relative to absolute

        private void Rel2Abs(vPos_component master)
        {
            // Rotation composes as master * this, so this component's rotation is applied first
            // and the master's after it. The position is mapped into the master's frame.
            this.data.rotationD = (master.data.rotationD * this.data.rotationD);
            this.data.position = master.TransformPoint(this.data.position);
        }

        // Return a position in master's frame of reference of a vector expressed in this objects local frame of reference
        public cytatec.Vector3d TransformPoint(cytatec.Vector3d v)
        {
            // A null rotation is treated as identity, so only the component's position is added.
            if (this.data.rotationD == null)
            {
                cytatec.Vector3d t = new cytatec.Vector3d();
                t.set(v.x + this.data.position.x, v.y + this.data.position.y, v.z + this.data.position.z);
                return t;
            }

            // Computes R*v + p. For example, with R a 90 degree turn about z (m01 = -1, m10 = 1,
            // m00 = m11 = 0, m22 = 1) and p = (1,2,3), v = (1,0,0) maps to (0,1,0) + p = (1,3,3).
            cytatec.Vector3d ret=new cytatec.Vector3d();
            ret.set(
                data.rotationD.m00 * v.x + data.rotationD.m01 * v.y + data.rotationD.m02 * v.z + this.data.position.x,
                data.rotationD.m10 * v.x + data.rotationD.m11 * v.y + data.rotationD.m12 * v.z + this.data.position.y,
                data.rotationD.m20 * v.x + data.rotationD.m21 * v.y + data.rotationD.m22 * v.z + this.data.position.z
            );
            return ret;
        }

        public cytatec.Vector3d MultVector3d(Vector3d offset)
        {
            cytatec.Vector3d v=new cytatec.Vector3d();
            // The offset's components are cast to double before being transformed by this
            // component's rotation and position.
            v.set((double)offset.x, (double)offset.y, (double)offset.z);
            cytatec.Vector3d pos = this.TransformPoint(v);
            return pos;
        }

        /// <summary>
        /// Builds a new component whose position is offset expressed in master's frame. The result
        /// has no parent and no id yet.
        /// </summary>
        public static vPos_component MultVector3d(vPos_component master, Vector3d offset)
        {
            vPos_component tmp = new vPos_component();
            tmp.data.position.set(offset.x, offset.y, offset.z);
            tmp.Rel2Abs(master);
            return tmp;
        }

        /// <summary>
        /// Works on a copy, so this component is left unchanged. Ancestors are applied nearest
        /// first, each through Rel2Abs.
        /// </summary>
        public vPos_component AbsTransform()
        {
            vPos_component c = new vPos_component(this);
            for (IComponent p = this.Parent; p != null; p = p.Parent)
                c.Rel2Abs(p as vPos_component);
            return c;
        }

        #region IVIMEXP Object
        public bool Save(BinaryWriter writer, cytatec.SceneDef sceneDef)
        {
            try
            {
                if (sceneDef.components == null) sceneDef.components = new List<cytatec.Component>();
                sceneDef.components.Add(this.data);
            }
            catch (Exception) { return false; }
            return true;
        }
        #endregion
    }
}
