/*
 * Collects Level entries in memory. On Save it hands the list to the SceneDef instead of writing
 * to the stream, so the levels are serialized later with the scene definition.
 */
using System;
using System.IO;
using System.Collections.Generic;

using cytatec;

namespace vim.Cytatec2
{
    public class vLevels:IVIMEXP_Object
    {
        private List<Level> m_levels;

        public vLevels()
        {
            m_levels = new List<Level>();
        }

        public CYTATEC_TYPE CYTATEC_object_type
        {
            get { return CYTATEC_TYPE.LEVEL; }
        }

        public ushort CYTATEC_object_version
        {
            get { return 1; }
        }

        public void Add(Level level)
        {
            m_levels.Add(level);
        }

        public bool Save(System.IO.BinaryWriter writer, SceneDef sceneDef)
        {
            try
            {
                // The list is passed by reference, so levels added after Save still reach
                // sceneDef. The writer is unused, so the chunk has no bytes.
                sceneDef.levels = this.m_levels;
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }
    }
}
