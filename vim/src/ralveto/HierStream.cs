/*
 * Keeps blocks of data in one shared temporary file and hands out lightweight HierStream handles
 * to them. Init opens the file. Create appends each new source stream once per masterKey and
 * returns a child handle that addresses a slice of that master. CreateFromString appends UTF-8
 * text. Reads walk back up the parent chain: GetString decodes text, and CopyToStream inflates a
 * compressed slice and writes it out. All instances share static scratch buffers, the file and the
 * masterKey lookup, and CleanupTmpStreams closes and deletes them so Init can start again.
 */
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ralveto
{
    public class HierStream : Stream
    {
        /// <summary>
        /// Either the shared temp file, for masters and string handles, or a master HierStream, for
        /// handles returned by Create; reads add offsetInParent at each level.
        /// </summary>
        private Stream parent;
        private long offsetInParent;
        private long size;
        /// <summary>
        /// Set only on masters built in Create, so Create can reuse the master passed by ref when
        /// the key matches.
        /// </summary>
        private string elementMasterKey;

        /// <summary>
        /// Scratch buffers shared by every instance and reused between calls; only Position is
        /// reset, so reads pass explicit lengths.
        /// </summary>
        static MemoryStream tmpDecompStream;
        static MemoryStream tmpStream;
        static Stream allChunksStream = null; // Temporary file stream for HierStreams and text writers. null if compression disabled
        static object allChunksStreamLock = new object();
        static Dictionary<string, HierStream> allGroups; // Dictionary for searching meshes with the same primary chunk

        public static void CleanupTmpStreams()
        {
            // Clean temporary streams
            if (tmpDecompStream != null)
            {
                tmpDecompStream.Close();
                tmpDecompStream = null;
            }
            if (tmpStream != null)
            {
                tmpStream.Close();
                tmpStream = null;
            }

            lock (allChunksStreamLock)
            {
                // The dictionary and the temp file are reset together under the lock, and the
                // fields are nulled so a later Init(true) opens a fresh file.
                if (allChunksStream != null)
                {
                    allGroups.Clear();
                    allChunksStream.Close();
                    try
                    {
                        FileStream strF = allChunksStream as FileStream;
                        if (strF != null)
                        {
                            // Deletion failures are swallowed so cleanup still reaches the nulling
                            // of the fields.
                            File.Delete(strF.Name);
                        }
                    }
                    catch (Exception) { }
                    allGroups = null;
                    allChunksStream = null;
                }
            }
        }

        public static void Init(bool bEnable)
        {
            if (!Serializer.WebRuntime) // because of FileStream/FileMode/FileAccess/FileShare/File.Delete not supported on web
            {
                lock (allChunksStreamLock)
                {
                    // A repeated Init(true) keeps the file already open; Init(false) leaves
                    // existing storage untouched.
                    if (bEnable && allChunksStream == null)
                    {
                        // FileShare.None keeps any other handle off the temp file while it is
                        // open.
                        allChunksStream = File.Open(ZipConstants.GetTempFileName(), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                        allGroups = new Dictionary<string, HierStream>();
                    }
                }
            }
        }

        public static bool IsUseFileStream
        {
            get
            {
                return allChunksStream != null;
            }
        }

        /// Создать HierStream для хранения данных стрима stream. parent - обновляется и передается будущим объектам HierStream.
        public static HierStream Create(Stream stream, ref HierStream parent, string masterKey, int pos, int count, byte[] tmp_buffer)
        {

            if (allChunksStream == null)
            {
                throw new ArgumentNullException("Temporary storage not initialized");
            }
            // Without a key, each call builds its own master holding just this stream, so the
            // slice must start at 0.
            if (masterKey == null && pos > 0)
            {
                throw new ArgumentException("Create HierStream: masterKey must present when pos != 0");
            }

            lock (allChunksStreamLock)
            {
                // Fast path: when the master passed by ref carries the same key, it is reused
                // without a dictionary lookup.
                if ((parent == null) || (masterKey == null) || (parent.elementMasterKey != masterKey)) // create new master
                {
                    // On a miss, TryGetValue sets parent to null, and it is then replaced. A null
                    // key skips the lookup because Dictionary rejects null keys.
                    if (!((masterKey != null) && allGroups.TryGetValue(masterKey, out parent))) // not found. create new
                    {
                        parent = new HierStream();
                        parent.size = stream.Length;
                        parent.parent = allChunksStream;
                        parent.elementMasterKey = masterKey;
                        // The master records where the file position stood before the copy, and
                        // takes its size from stream.Length.
                        parent.offsetInParent = allChunksStream.Position;

                        if (masterKey != null)
                        { // store master
                            allGroups.Add(masterKey, parent);
                        }

                        // This is reached only for a new master; when a master is reused, the
                        // passed stream is not read at all.
                        StreamUtils.Copy(stream, allChunksStream, tmp_buffer);
                    }
                }

                // Example: the first call with key A, a 5000-byte stream and the file at position
                // 0 gives a master at offset 0, size 5000. A later call with key A, pos 1200,
                // count 800 copies nothing and returns a child that reads file bytes 1200 to 1999.
                HierStream retVal = new HierStream();
                retVal.parent = parent;
                retVal.offsetInParent = pos;
                retVal.size = count;

                return retVal;
            }
        }

        /// Создать HierStream для хранения строки text (allChunksStream)
        public static HierStream CreateFromString(string text)
        {
            if (allChunksStream == null)
            {
                throw new ArgumentNullException("Temporary storage not initialized");
            }

            lock (allChunksStreamLock)
            {

                HierStream hs = new HierStream();

                hs.parent = allChunksStream;
                hs.offsetInParent = allChunksStream.Position;

                // The writer is flushed but not disposed, since disposing a StreamWriter closes
                // allChunksStream.
                StreamWriter str = new StreamWriter(allChunksStream, Utils.EncodingUTF8);
                str.Write(text);
                str.Flush();
                // Size is the byte count actually written, so multi-byte UTF-8 characters count in
                // full; for example, "é" adds 2.
                hs.size = allChunksStream.Position - hs.offsetInParent;

                return hs;
            }
        }

        public string GetString(long offset = 0)
        {
            // Recurses toward the handle whose parent is the file, adding each offsetInParent,
            // then reads that handle's size bytes and decodes them as UTF-8.
            HierStream parentH = parent as HierStream;
            if (parentH != null)
            {
                return parentH.GetString(offsetInParent + offset);
            }

            // Flushes pending writes on the file before reading them back.
            parent.Flush();

            if (tmpStream == null)
            {
                tmpStream = new MemoryStream();
            }
            else
            {
                tmpStream.Position = 0;
            }

            // Offset and length are cast to int, so the positions read here must stay below
            // int.MaxValue.
            Utils.Copy(parent, tmpStream, (int)(offsetInParent + offset), (int)size, new byte[16384]);
            tmpStream.Position = 0;
            // GetBuffer exposes the backing array without copying; it may hold older bytes past
            // size, hence the explicit count.
            return Utils.EncodingUTF8.GetString(tmpStream.GetBuffer(), 0, (int)size);
        }

        /// this function can not be called in parallel on different instances of hierstream but with the same parent
        public void CopyToStream(Stream destination, bool bMesh)
        {
            CopyToStream(destination, bMesh, 0, -1);
        }

        /// this function can not be called in parallel on different instances of hierstream but with the same parent
        private void CopyToStream(Stream destination, bool bMesh, long offset, long size)
        {
            // A size of 0 copies nothing. A negative size, as passed by the public overload, means
            // this handle's full size.
            if (size == 0) return;
            if (size < 0) size = this.size;

            HierStream parentH = parent as HierStream;
            if (parentH != null)
            {
                // The resolved size travels down unchanged while offsets accumulate, so the copy
                // length is that of the handle first called.
                parentH.CopyToStream(destination, bMesh, offsetInParent + offset, size);
            }
            else
            {
                parent.Flush();

                if (tmpStream == null)
                {
                    tmpStream = new MemoryStream();
                }
                else
                {
                    tmpStream.Position = 0;
                }

                byte[] BufLocalCopy = new byte[16384];

                Utils.Copy(parent, tmpStream, (int)(offsetInParent + offset), (int)size, BufLocalCopy);

                if (tmpStream.Length > 0)
                {
                    if (tmpStream.CanSeek)
                    {
                        tmpStream.Position = 0;
                    }

                    // The output buffer is pre-sized to twice the compressed length, then trimmed
                    // after the loop to the bytes actually written.
                    if (tmpDecompStream == null)
                    {
                        tmpDecompStream = new MemoryStream((int)tmpStream.Length * 2);
                    }
                    else
                    {
                        tmpDecompStream.Position = 0;
                        tmpDecompStream.SetLength((int)tmpStream.Length * 2);
                    }

                    // The slice is read as compressed data; SharpZipLib's InflaterInputStream by
                    // default expects a zlib header.
                    InflaterInputStream iis = new InflaterInputStream(tmpStream);

                    if (BufLocalCopy == null)
                    {
                        BufLocalCopy = new byte[65536];
                    }
                    int n;
                    while (iis.Available != 0) // .NET заполняет буфер не полностью периодически
                    {
                        // A read may return fewer bytes than requested, so exactly n bytes are
                        // appended each time.
                        n = iis.Read(BufLocalCopy, 0, BufLocalCopy.Length);
                        tmpDecompStream.Write(BufLocalCopy, 0, n);
                    }
                    tmpDecompStream.SetLength(tmpDecompStream.Position);
                    tmpDecompStream.Seek(0, SeekOrigin.Begin);

                    // The BinaryWriter is not disposed, because disposing it would close
                    // destination.
                    BinaryWriter bw = new BinaryWriter(destination);
                    // Mesh data drops the first 4 decompressed bytes. Other data gets a 4-byte
                    // little-endian length prefix, so 300 decompressed bytes are written as the
                    // int 300 followed by those bytes.
                    if (bMesh)
                    {
                        bw.Write(tmpDecompStream.GetBuffer(), 4, (int)tmpDecompStream.Length - 4);
                    }
                    else
                    {
                        bw.Write((int)tmpDecompStream.Length);
                        bw.Write(tmpDecompStream.GetBuffer(), 0, (int)tmpDecompStream.Length);
                    }
                }
            }
        }

        #region Stream implementation
        /// <summary>
        /// Only Length answers; every other Stream member throws NotImplementedException, so
        /// contents are reached through GetString or CopyToStream.
        /// </summary>
        public override bool CanRead
        {

            get { throw new NotImplementedException(); }
        }

        public override bool CanSeek
        {
            get { throw new NotImplementedException(); }
        }

        public override bool CanWrite
        {
            get { throw new NotImplementedException(); }
        }

        public override void Flush()
        {
            throw new NotImplementedException();
        }

        public override long Length
        {
            get { return size; }
        }

        public override long Position
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
