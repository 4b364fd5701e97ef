/*
 * Front end to the Saver's shared string store: strings are registered there and come back as uint
 * ids, and ids can be turned back into strings. Where a value must exist, empty or null input is
 * replaced by the literal "NULL". Where absence is allowed, it maps to uint.MaxValue instead. Save
 * only records where the string dictionary begins in the output stream and does not write the
 * strings here.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace vim.Cytatec2
{
    public class vStringsDictionary : IVIMEXP_Object
    {
        public vStringsDictionary(ralveto.Project.Scene scene, Saver saver)
        {
            m_saver = saver;
            m_scene = scene;
        }

        private ralveto.Project.Scene m_scene;
        private Saver m_saver;

        #region IVIMEXP Object
        public CYTATEC_TYPE CYTATEC_object_type
        {
            get
            {
                return CYTATEC_TYPE.STRING_DICTIONARY;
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

        /// <summary>
        /// Empties the store held by the Saver, which affects every user of that Saver, not just
        /// this object.
        /// </summary>
        public void Clear()
        {
            m_saver.m_store.Clear();
        }

        public KeyValuePair<string, string> GetPairString(KeyValuePair<uint, uint> pair)
        {
            string key = m_saver.GetString(pair.Key);
            string value = m_saver.GetString(pair.Value);
            return new KeyValuePair<string, string>(key, value);
        }

        /// <summary>
        /// Null or empty input returns uint.MaxValue and adds nothing, unless bValue is set. In
        /// that case the string "NULL" is registered instead.
        /// </summary>
        public uint AddStringToDict(string s_key, bool bValue = false)
        {
            if (string.IsNullOrEmpty(s_key))
            {
                if (bValue)
                    s_key = "NULL";
                else
                    return uint.MaxValue;
            }
            return m_saver.AddString(s_key, ThreadSaver.asyncSave);
        }

        /// <summary>
        /// Both sides always get an id, since null or empty input is replaced by "NULL".
        /// </summary>
        public KeyValuePair<uint, uint> AddPairStrings ( string s_key, string s_value )
        {
            if (string.IsNullOrEmpty(s_key))
            {
                s_key = "NULL";
            }
            if (string.IsNullOrEmpty(s_value))
            {
                s_value = "NULL";
            }

            uint key = m_saver.AddString(s_key, ThreadSaver.asyncSave);
            uint value = m_saver.AddString(s_value, ThreadSaver.asyncSave);
            return new KeyValuePair<uint, uint>(key, value);
        }


        public void AddPairToDictionary(string s_key, string s_value, Dictionary<uint, uint> dict)
        {
            KeyValuePair<uint, uint> uintPair = AddPairStrings ( s_key,  s_value  );

            // On a repeated key the first value stays. Both strings are still registered in the
            // store either way.
            if (!dict.ContainsKey(uintPair.Key))
                dict.Add(uintPair.Key, uintPair.Value);
        }

        public bool Save(BinaryWriter writer, cytatec.SceneDef sceneDef)
        {
            try
            {
                cytatec.SceneDef tmp = sceneDef;
                // Only the current stream offset is recorded, in a new StringDict that replaces
                // any earlier one on sceneDef.
                tmp.string_dict = new cytatec.StringDict()
                {
                    storage = new cytatec.StorageDef()
                    {
                        offset = writer.BaseStream.Position
                    }
                };
            }
            catch (Exception ex) 
            {
                amazon.lib.Log.WriteError("Save", ex);
                return false;
            }
            return true;
        }
    }
}
