/*
 * Defines how a cytatec file is laid out: a header of four signature chars and an int version,
 * Chunk records holding a type and start position, per-type size statistics, and the descriptor
 * that finishes the file. The descriptor's Write appends four blob sections, one each for meshes,
 * object descriptions, objects and components, as length-prefixed serialized records. Then comes a
 * table: a second header, a type-version list and the length-prefixed serialized SceneDef. The
 * last 8 bytes hold the offset where that table starts. Statistics are keyed by type number and
 * filled from chunk start and end positions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using cytatec;
using vim.Cytatec2;

namespace vim.Cytatec2
{
    class CYTATEC_header: IVIMEXP_Object
    {
        public static readonly char[] Signature = new char[4] { 'V', 'X', 'P', '2' };
        public static int CurrentVersion = 2;

        public CYTATEC_header()
        {
            // 4 chars plus a 4-byte int, which is 8 bytes when each char encodes as one byte.
            this.CYTATEC_object_lenght = ((int)Signature.Length + sizeof(int)/*version*/);
        }

        public CYTATEC_TYPE CYTATEC_object_type
        {
            get { return CYTATEC_TYPE.HEADER; }
        }

        public ushort CYTATEC_object_version
        {
            get { return 1; }
        }

        public int CYTATEC_object_lenght { get; set; }

        public bool Save(BinaryWriter writer, SceneDef sceneDef)
        {
            writer.Write(CYTATEC_header.Signature);
            writer.Write(CYTATEC_header.CurrentVersion);

            return true;
        }
    }

    class Chunk
    {
        public UInt16 m_cytatec_type;
        public Byte m_version;
        /// <summary>
        /// Offset in the output stream where the object's bytes begin, taken before its Save runs.
        /// </summary>
        public Int64 m_position;

        public Chunk(IVIMEXP_Object obj, BinaryWriter writer)
        {
            m_cytatec_type = (ushort)obj.CYTATEC_object_type;
            m_position = writer.BaseStream.Position;
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(m_cytatec_type);
            writer.Write(m_position);
        }
    }
    class TypeStatistic
    {
        public UInt32 m_count;
        public UInt32 m_length;
    }
    class CYTATEC_File_DESCRIPTOR
    {
        public List<Chunk> m_chunks = new List<Chunk>();
        public SceneDef sceneDef = new SceneDef();
        public Dictionary<int, TypeStatistic> m_statistic = new Dictionary<int, TypeStatistic>();

        public void InitStatistic()
        {
            m_statistic.Clear();

            // Keys run from HEADER's value up to one less than the number of enum members, in
            // steps of one. A chunk type outside that range finds no entry and is not counted.
            int iNumOfTypes = Enum.GetValues(typeof(CYTATEC_TYPE)).Length;
            for (CYTATEC_TYPE type = CYTATEC_TYPE.HEADER; (ushort)type < iNumOfTypes; type =  (CYTATEC_TYPE)(ushort)((ushort)type + 1))
            {
                TypeStatistic statistic = new TypeStatistic();
                m_statistic.Add((int)(ushort)type, statistic);
            }
        }

        public void AddChunkInformation(Chunk chunk, long stream_position)
        {
            TypeStatistic statistic = null;
            if (m_statistic.TryGetValue((int)chunk.m_cytatec_type, out statistic))
            {
                statistic.m_count++;
                // The length is the end position minus the chunk start. For example, a chunk
                // starting at 100 with the stream at 1,124 after saving adds 1,024 bytes.
                statistic.m_length += (uint)(stream_position - chunk.m_position);
            }
        }

        public void WriteStatistic( long totalbytes)
        {
            // A zero total prints nothing, which also avoids dividing by zero in the percentages.
            if (totalbytes == 0)
            {
                return;
            }

            Trace.WriteLine("Scene statistic:");
            // Bytes are divided by 1,048,576, so 5,242,880 bytes prints as 5.00 Mb.
            Trace.WriteLine(string.Format("Cytatec total length {0:0.00} Mb\n\n", (double)(totalbytes / (1024 * 1024d))));
            Trace.WriteLine(string.Format("{0,18} {1,10} {2,16} {3, 16}\n", "Type", "Count", "Total length", "% of scene"));
            foreach (KeyValuePair<int, TypeStatistic> ele in this.m_statistic)
            {
                Trace.WriteLine(string.Format("{0, 18} {1,10} {2,16:0.00} Mb {3,16:0.00} %", 
                                            (CYTATEC_TYPE)(ushort)ele.Key, ele.Value.m_count, (double)(ele.Value.m_length / (1024 * 1024d)), 100 *(double)ele.Value.m_length / totalbytes));
            }
        }

        /// <summary>
        /// Returns 1 for every type.
        /// </summary>
        public ushort GetTypeVersion(CYTATEC_TYPE vType)
        {
            return 1;
        }

        public void WriteVersionsChunk(BinaryWriter writer)
        {
            int iNumOfTypes = Enum.GetValues(typeof(CYTATEC_TYPE)).Length;
            // Layout: an int count, then a ushort type and a ushort version for each type, 4 bytes
            // per entry.
            writer.Write(iNumOfTypes);
            for (CYTATEC_TYPE type = CYTATEC_TYPE.HEADER; (ushort)type < iNumOfTypes; type = (CYTATEC_TYPE)(ushort)((ushort)type + 1))
            {
                ushort version = GetTypeVersion(type);
                writer.Write((ushort)type);
                writer.Write(version);
            }
        }

        /// <summary>
        /// Writes each item as an int byte length followed by its serialized bytes. Returns the
        /// section's start offset, item count and total byte length; a null list gives count 0 and
        /// length 0.
        /// </summary>
        private cytatec.ObjBlobDef WriteBlobs<T>(BinaryWriter writer, System.Collections.Generic.List<T> items, System.Func<T, byte[]> serializeFunc)
        {
            cytatec.ObjBlobDef desc = new cytatec.ObjBlobDef();
            desc.offset = writer.BaseStream.Position;
            if (items != null)
            {
                desc.count = items.Count;
                foreach (T value in items)
                {
                    byte[] buffer = serializeFunc(value);
                    writer.Write(buffer.Length);
                    writer.Write(buffer);
                }
            }
            else
            {
                desc.count = 0;
            }
            // For example, two records of 10 and 20 bytes give a length of 4+10+4+20 = 38.
            desc.length = writer.BaseStream.Position - desc.offset;

            return desc;
        }

        private void WriteBlobs(BinaryWriter writer)
        {
            sceneDef.mesh_blobs         = WriteBlobs(writer, sceneDef.meshes,         cytatec.MeshDesc.SerializeToBytes);
            sceneDef.object_desc_blobs  = WriteBlobs(writer, sceneDef.object_descs,   cytatec.ObjectDesc.SerializeToBytes);
            sceneDef.object_blobs       = WriteBlobs(writer, sceneDef.objects,        cytatec.MeshObject.SerializeToBytes);
            sceneDef.component_blobs    = WriteBlobs(writer, sceneDef.components,     cytatec.Component.SerializeToBytes);

            // Emptied after writing, so the SceneDef serialized in Write holds the blob
            // descriptors and not the items again.
            if (sceneDef.meshes != null) sceneDef.meshes.Clear();
            if (sceneDef.object_descs != null) sceneDef.object_descs.Clear();
            if (sceneDef.objects != null) sceneDef.objects.Clear();
            if (sceneDef.components != null) sceneDef.components.Clear();
        }

        public void Write(BinaryWriter writer)
        {
            WriteBlobs(writer);

            // The table starts right after the blobs; this offset is written as the file's last
            // value.
            long posTableOfContents = writer.BaseStream.Position;

            // A second header opens the table; the first one was written as a chunk by
            // ThreadSaver.Init.
            CYTATEC_header vHeader = new CYTATEC_header();
            vHeader.Save(writer, sceneDef);

            // VERSION BLOCK
            WriteVersionsChunk(writer);

            // SCENE DEFINITION
            byte[] buffer = cytatec.SceneDef.SerializeToBytes(sceneDef);

            // Int length prefix, then the SceneDef bytes.
            writer.Write(buffer.Length);
            writer.Write(buffer);
            writer.Write(posTableOfContents);
        }
    }
}
