/*
 * Writes scene objects to one cytatec file through a BinaryWriter guarded by a static lock. Each
 * object written is recorded as a Chunk in a CYTATEC_File_DESCRIPTOR. Init must run first: it
 * recreates the file and writes a header object through WriteSceneObject. WriteSceneObject also
 * hands property and position components to the Saver for database entries. Close writes the
 * descriptor's blobs, table and statistics unless it is aborting. m_result_operation holds the
 * outcome of the last operation.
 */
using System;
using System.IO;
using System.Text;

namespace vim.Cytatec2
{
    //This class is for multi-thread share of vim writing.
    class ThreadSaver
    {
        /// <summary>
        /// Static, so one lock is shared by every ThreadSaver instance, not just those writing one
        /// file.
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// Static flag overwritten by every constructor call and passed to each Saver call.
        /// </summary>
        private static bool _asyncSave = false;
        public static bool asyncSave { get { return _asyncSave; } }

        BinaryWriter m_writer;
        readonly System.Text.UTF8Encoding EncodingUTF8 = new System.Text.UTF8Encoding(false);
        CYTATEC_File_DESCRIPTOR file;

        public string m_path_cytatec;
        public bool m_result_operation;
        public Saver m_saver;

        public Exception Exception { get; private set; }

        public ThreadSaver(string path, Saver saver)
        {
            // The assignment sits inside the condition; the flag is always stored, and the log
            // line is written only when it is true.
            if (_asyncSave = ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.AsyncComps))
            {
                amazon.lib.Log.Write("ThreadSaver : _asyncSave:{0}", _asyncSave);
            }
            m_path_cytatec = path;
            m_saver = saver;
        }

        public void Init()
        {
            try
            {
		        // With no path, nothing is opened and m_writer stays null, so later
		        // WriteSceneObject calls set m_result_operation to false.
		        if (System.String.IsNullOrEmpty(m_path_cytatec))
                    return;

                file = new CYTATEC_File_DESCRIPTOR();
                file.sceneDef = new cytatec.SceneDef();
                file.m_chunks.Clear();
                file.InitStatistic();

                if (File.Exists(m_path_cytatec))
                {
                    File.Delete(m_path_cytatec);
                }
                // FileShare.Read lets other readers open the file while it is being written.
                this.m_writer = new BinaryWriter(File.Open(m_path_cytatec, FileMode.Create, FileAccess.Write, FileShare.Read), EncodingUTF8);

                CYTATEC_header vHeader = new CYTATEC_header();
                // The header goes through WriteSceneObject, so it becomes the first recorded
                // chunk.
                WriteSceneObject(vHeader);
            }
            catch (System.Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
                m_result_operation = false;
                Exception = ex;
                return;
            }

            m_result_operation = true;
        }

        public void Close(System.Object prms)
        {
            lock (locker)
            {
                if (m_writer != null)
                {
                    // A boxed true means abort: the writer is closed without the descriptor or
                    // statistics, leaving only the chunks written so far.
                    bool bAborting = prms != null && prms is bool && (bool)prms;
                    if (!bAborting)
                    {
                        file.Write(m_writer);
                        //Statistic
                        file.WriteStatistic(m_writer.BaseStream.Position);
                        m_writer.Flush();
                    }
                    m_writer.Close();
                    m_writer = null;
                }
            }
        }

        /// <summary>
        /// Only creates the database entry for a position component; other types are ignored and
        /// nothing goes to the file.
        /// </summary>
        public void WritePosCompToDB(IVIMEXP_Object cytatec_obj)
        {
            if (cytatec_obj.CYTATEC_object_type == CYTATEC_TYPE.POS_COMPONENT)
            {
                m_saver.CreatePosDB((vPos_component)cytatec_obj, ThreadSaver.asyncSave);
            }
        }
        public void WriteSceneObject(System.Object obj)
        {
            IVIMEXP_Object cytatec_obj = (IVIMEXP_Object)obj;
            if (cytatec_obj.CYTATEC_object_type == CYTATEC_TYPE.MESH)
                ((vMesh)cytatec_obj).PositionOptimizer();

            if (cytatec_obj.CYTATEC_object_type == CYTATEC_TYPE.PROP_COMPONENT)
            {
                // Database entries are created before the lock and before the writer check, so
                // they happen even when the file write is skipped or fails.
                m_saver.CreateDbEntry((vProp_Component)cytatec_obj, ThreadSaver.asyncSave);
            }

            if (cytatec_obj.CYTATEC_object_type == CYTATEC_TYPE.POS_COMPONENT)
            {
                m_saver.CreatePosDB((vPos_component)cytatec_obj, ThreadSaver.asyncSave);
            }

            lock (locker)
            {
                try
                {
                    if (cytatec_obj == null || m_writer == null)
                    {
                        m_result_operation = false;
                        return;
                    }

                    // The chunk records the stream position before Save, so its length is later
                    // the position after Save minus this.
                    Chunk chunk = new Chunk(cytatec_obj, m_writer);
	                if (!cytatec_obj.Save(m_writer, file.sceneDef))
                    {
                        m_result_operation = false;
                        return;
                    }
                    // Flushing first makes BaseStream.Position reflect every byte this Save wrote.
                    m_writer.Flush();
                    
                    file.m_chunks.Add(chunk);
                    file.AddChunkInformation(chunk, m_writer.BaseStream.Position);
                }
                catch (System.Exception ex)
                {
                    amazon.lib.Log.Write("Error at WriteSceneObject : '{0}'", ex.ToString());
                    m_result_operation = false;
                    return;
                }
            }
            // Reached only when no early return happened inside the lock.
            m_result_operation = true;
            return;
        }
    }
}
