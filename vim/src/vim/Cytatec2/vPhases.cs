/*
 * Maps int keys to phase names and reports itself as the phases object type. Save adds nothing to
 * the scene definition or the stream and always reports success.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace vim.Cytatec2
{
#pragma warning disable 0649
    public class vPhases : IVIMEXP_Object
    {
        public Guid Id;
        public Dictionary<int, string> m_phases = new Dictionary<int, string>();

        #region IVIMEXP Object
        public CYTATEC_TYPE CYTATEC_object_type
        {
            get
            {
                return CYTATEC_TYPE.PAHSES;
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

        public bool Save(BinaryWriter writer, cytatec.SceneDef sceneDef)
        {
            return true;
        }
    }
}
