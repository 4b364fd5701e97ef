/*
 * Collects GridDef entries in memory. On Save it hands the list to the SceneDef instead of writing
 * to the stream, so the grids are serialized later with the scene definition.
 */
using System;
using System.IO;
using System.Collections.Generic;

using cytatec;

namespace vim.Cytatec2
{
    public class vGrid : IVIMEXP_Object
    {
        private List<GridDef> m_grids;

        public vGrid()
        {
            m_grids = new List<GridDef>();
        }

        public CYTATEC_TYPE CYTATEC_object_type
        {
            get { return CYTATEC_TYPE.GRID; }
        }

        public ushort CYTATEC_object_version
        {
            get { return 1; }
        }

        public void Add(GridDef grid)
        {
            m_grids.Add(grid);
        }

        public bool Save(System.IO.BinaryWriter writer, SceneDef sceneDef)
        {
            try
            {
                // The list is passed by reference, so grids added after Save still reach sceneDef.
                // The writer is unused, so the chunk has no bytes.
                sceneDef.grids = this.m_grids;
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }
    }
}
