/*
 * Reads and writes a zip archive in which each top-level directory becomes a Folder. BCFFile.Load
 * scans entry names for the part before the first slash and creates one Folder per distinct name.
 * It then has each Folder deserialize its XML entries and copy its image entries into memory
 * streams. Folder.Load first reads fixed entry names, then follows the viewpoint and snapshot file
 * names listed in the markup, loading each name once. BCFFile.Save writes every folder back in one
 * zip update, using StreamDataSource copies of the data. A single 16 KB buffer serves as copy
 * scratch for the length of each Load or Save call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;

namespace bcf
{
    /// <summary>
    /// Holds the bytes of an archive entry copied fully into memory, so they stay readable after
    /// BCFFile.Load has closed the zip.
    /// </summary>
    public class SnapShot
    {
        public MindTouch.IO.ChunkedMemoryStream stream;

        public SnapShot()
        {
        }

        /// <summary>
        /// Copies the whole entry through tmpBuf into a new stream, replacing any earlier one, and
        /// rewinds it so readers start at the first byte.
        /// </summary>
        public void Load(ZipFile zipFile, ZipEntry zipEntry, byte[] tmpBuf)
        {
            stream = new MindTouch.IO.ChunkedMemoryStream();
            using (Stream is_iform = zipFile.GetInputStream(zipEntry))
            {
                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(is_iform, stream, tmpBuf);
				stream.Position = 0;
            }
        }
    }

    /// <summary>
    /// The same in-memory entry copy as SnapShot, kept in Folder.bitmaps under the file name a
    /// viewpoint's Bitmap.Reference gives.
    /// </summary>
    public class Bitmap
    {
        public MindTouch.IO.ChunkedMemoryStream stream;

        public Bitmap()
        {
        }

        public void Load(ZipFile zipFile, ZipEntry zipEntry, byte[] tmpBuf)
        {
            stream = new MindTouch.IO.ChunkedMemoryStream();
            using (Stream is_iform = zipFile.GetInputStream(zipEntry))
            {
                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(is_iform, stream, tmpBuf);
                stream.Position = 0;
            }
        }
    }

    /// <summary>
    /// One top-level directory of the archive; Name is the prefix joined with '/' to every entry
    /// path the folder reads or writes.
    /// </summary>
    public class Folder
    {
        public string Name;

        public Project project;
        public Markup markup;

        /// <summary>
        /// The viewpoint from the fixed entry viewpoint.bcfv; viewpoints holds those named by the
        /// markup, keyed by entry name relative to the folder.
        /// </summary>
        public VisualizationInfo viewpoint;
        public Dictionary<string, VisualizationInfo> viewpoints;

        public SnapShot snapshot;
        public Dictionary<string, SnapShot> snapshots;

        /// <summary>
        /// Shared by the fixed viewpoint and the markup viewpoints and keyed by reference name, so
        /// a bitmap referenced twice is loaded once.
        /// </summary>
        public Dictionary<string, Bitmap> bitmaps;

        public Folder()
        {
        }

        /// <summary>
        /// Requires Name to be set. The three dictionaries are rebuilt on each call, while project,
        /// markup, viewpoint and snapshot keep their old value when their entry is absent.
        /// </summary>
        public void Load(ZipFile zipFile, byte[] tmpBuf)
        {
            viewpoints = new Dictionary<string, VisualizationInfo>();
            snapshots = new Dictionary<string, SnapShot>();
            bitmaps = new Dictionary<string, Bitmap>();

            ZipEntry ze_project = zipFile.GetEntry(this.Name + '/' + "project.bcfp");
            if (ze_project != null)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Project));
                using (Stream is_input = zipFile.GetInputStream(ze_project))
                {
                    project = (Project)serializer.Deserialize(is_input);
                }
            }

            ZipEntry ze_markup = zipFile.GetEntry(this.Name + '/' + "markup.bcf");
            if (ze_markup != null)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Markup));
                using (Stream is_input = zipFile.GetInputStream(ze_markup))
                {
                    markup = (Markup)serializer.Deserialize(is_input);
                }
            }

            ZipEntry ze_viewpoint = zipFile.GetEntry(this.Name + '/' + "viewpoint.bcfv");
            if (ze_viewpoint != null)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(VisualizationInfo));
                using (Stream is_input = zipFile.GetInputStream(ze_viewpoint))
                {
                    viewpoint = (VisualizationInfo)serializer.Deserialize(is_input);
                }

                // A referenced bitmap whose entry is missing is skipped; the reference is resolved
                // as a path inside this folder.
                if (viewpoint.Bitmap != null && !bitmaps.ContainsKey(viewpoint.Bitmap.Reference))
                {
                    ze_viewpoint = zipFile.GetEntry(this.Name + '/' + viewpoint.Bitmap.Reference);
                    if (ze_viewpoint != null)
                    {
                        Bitmap bitmap = new Bitmap();
                        bitmap.Load(zipFile, ze_viewpoint, tmpBuf);
                        bitmaps.Add(viewpoint.Bitmap.Reference, bitmap);
                    }
                }
            }

            ZipEntry ze_snapshot = zipFile.GetEntry(this.Name + '/' + "snapshot.png");
            if (ze_snapshot != null)
            {
                snapshot = new SnapShot();
                snapshot.Load(zipFile, ze_snapshot, tmpBuf);
            }

            // Without markup there are no further viewpoint or snapshot names to follow, so
            // loading stops here.
            if (this.markup == null)
                return;

			if (this.markup.Viewpoints != null)
			{
	            for (int i = 0; i < this.markup.Viewpoints.Length; i++)
				{
					ViewPoint markup_viewpoint = this.markup.Viewpoints[i];

					// Empty names are ignored, and a name already loaded is skipped, so two markup
					// items sharing one file give one dictionary entry.
					if (!String.IsNullOrEmpty(markup_viewpoint.Viewpoint) && !viewpoints.ContainsKey(markup_viewpoint.Viewpoint))
					{
		                ZipEntry tmp_ze_viewpoint = zipFile.GetEntry(this.Name + '/' + markup_viewpoint.Viewpoint);
						if (tmp_ze_viewpoint != null)
						{
			                XmlSerializer serializer = new XmlSerializer(typeof(VisualizationInfo));
							VisualizationInfo tmp_viewpoint = null;
			                using (Stream is_input = zipFile.GetInputStream(tmp_ze_viewpoint))
			                {
			                    tmp_viewpoint = (VisualizationInfo)serializer.Deserialize(is_input);
			                }
							// The name may be viewpoint.bcfv itself, which leaves the same file in
							// both this dictionary and the viewpoint field; Save checks for that
							// key so it writes the entry only once.
							viewpoints.Add(markup_viewpoint.Viewpoint, tmp_viewpoint);

			                // A bitmap already loaded for the fixed viewpoint or an earlier markup
			                // viewpoint is not read again.
			                if (tmp_viewpoint.Bitmap != null && !bitmaps.ContainsKey(tmp_viewpoint.Bitmap.Reference))
			                {
			                    tmp_ze_viewpoint = zipFile.GetEntry(this.Name + '/' + tmp_viewpoint.Bitmap.Reference);
			                    if (tmp_ze_viewpoint != null)
			                    {
			                        Bitmap tmp_bitmap = new Bitmap();
			                        tmp_bitmap.Load(zipFile, tmp_ze_viewpoint, tmpBuf);
			                        bitmaps.Add(tmp_viewpoint.Bitmap.Reference, tmp_bitmap);
			                    }
			                }
						}
					}

					// As with viewpoints, each snapshot name is loaded once, and a listed
					// snapshot.png also ends up in both the field and the dictionary.
					if (!String.IsNullOrEmpty(markup_viewpoint.Snapshot) && !snapshots.ContainsKey(markup_viewpoint.Snapshot))
					{
		                ZipEntry tmp_ze_viewpoint = zipFile.GetEntry(this.Name + '/' + markup_viewpoint.Snapshot);
						if (tmp_ze_viewpoint != null)
						{
							SnapShot tmp_snapshot = new SnapShot();
							tmp_snapshot.Load(zipFile, tmp_ze_viewpoint, tmpBuf);
							snapshots.Add(markup_viewpoint.Snapshot, tmp_snapshot);
						}
					}
				}
			}
        }

		/// <summary>
		/// Adds this folder's entries to a zip that BCFFile.Save has already put into update mode.
		/// Each XML object is serialized into a fresh StreamDataSource and rewound, so the added
		/// entry holds the serialized bytes from the start.
		/// </summary>
		public void Save(ZipFile zipFile, byte[] tmpBuf)
        {
            if (project != null)
            {
                StreamDataSource data = new StreamDataSource(null, tmpBuf);
                XmlSerializer serializer = new XmlSerializer(typeof(Project));
				serializer.Serialize(data.stream, project);
				data.stream.Position = 0;
				zipFile.Add(data, this.Name + '/' + "project.bcfp", CompressionMethod.Deflated);
            }
            if (this.markup != null)
            {
                // A null Header becomes an empty array, and this change remains on the in-memory
                // markup after saving.
                if (this.markup.Header == null)
                    this.markup.Header = new HeaderFile[0];
                StreamDataSource data = new StreamDataSource(null, tmpBuf);
                XmlSerializer serializer = new XmlSerializer(typeof(Markup));
                serializer.Serialize(data.stream, this.markup);
				data.stream.Position = 0;
                zipFile.Add(data, this.Name + '/' + "markup.bcf", CompressionMethod.Deflated);
            }
            if (this.viewpoint != null)
            {
				// When the markup also lists viewpoint.bcfv, the dictionary copy is written by the
				// loop below instead, so that entry name is added only once.
				if (this.viewpoints == null || !this.viewpoints.ContainsKey("viewpoint.bcfv"))
				{
	                StreamDataSource data = new StreamDataSource(null, tmpBuf);
	                XmlSerializer serializer = new XmlSerializer(typeof(VisualizationInfo));
	                serializer.Serialize(data.stream, this.viewpoint);
					data.stream.Position = 0;
	                zipFile.Add(data, this.Name + '/' + "viewpoint.bcfv", CompressionMethod.Deflated);
				}
            }
            if (this.snapshot != null)
            {
				// Same rule as for viewpoint.bcfv: a snapshot.png held in the dictionary is
				// written only by the snapshot loop.
				if (this.snapshots == null || !this.snapshots.ContainsKey("snapshot.png"))
				{
	                // The snapshot bytes are copied into a new stream for the zip; the source is
	                // rewound before copying, so its current position does not matter.
	                StreamDataSource data = new StreamDataSource(this.snapshot.stream, tmpBuf);
	                zipFile.Add(data, this.Name + '/' + "snapshot.png", CompressionMethod.Deflated);
				}
            }
			if (viewpoints != null)
			{
                // Each key is the entry path relative to the folder, e.g. key v1.bcfv in folder T1
                // is written as T1/v1.bcfv.
                foreach (KeyValuePair<string, VisualizationInfo> viewpoint in viewpoints)
                {
					string viewpoint_name = viewpoint.Key;
					VisualizationInfo viewpoint_value = viewpoint.Value;

	                StreamDataSource data = new StreamDataSource(null, tmpBuf);
	                XmlSerializer serializer = new XmlSerializer(typeof(VisualizationInfo));
	                serializer.Serialize(data.stream, viewpoint_value);
					data.stream.Position = 0;
	                zipFile.Add(data, this.Name + '/' + viewpoint_name, CompressionMethod.Deflated);
                }
			}

			if (snapshots != null)
			{
                foreach (KeyValuePair<string, SnapShot> snapshot in this.snapshots)
                {
					string snapshot_name = snapshot.Key;
					SnapShot snapshot_value = snapshot.Value;

	                StreamDataSource data = new StreamDataSource(snapshot_value.stream, tmpBuf);
		            zipFile.Add(data, this.Name + '/' + snapshot_name, CompressionMethod.Deflated);
                }
			}

			if (bitmaps != null)
			{
                foreach (KeyValuePair<string, Bitmap> bitmap in bitmaps)
                {
					string bitmap_name = bitmap.Key;
					Bitmap bitmap_value = bitmap.Value;

	                StreamDataSource data = new StreamDataSource(bitmap_value.stream, tmpBuf);
		            zipFile.Add(data, this.Name + '/' + bitmap_name, CompressionMethod.Deflated);
                }
			}
        }
    }

    /// <summary>
    /// Holds the folders of one archive; tmpBuf exists only while a Load or Save call runs.
    /// </summary>
    public class BCFFile
    {
        public List<Folder> folders;

        private byte[] tmpBuf;

        public BCFFile()
        {
        }

        /// <summary>
        /// Prints the exception and returns false on any failure, such as an unreadable archive or
        /// malformed XML; folders may then be unchanged or partly loaded.
        /// </summary>
        public bool Load(string path_bcfzip)
        {
            try
            {
				using (ZipFile zipFile = new ZipFile(path_bcfzip))
				{
					tmpBuf = new byte[16 * 1024]; //16KB

					folders = new List<Folder>();
					Dictionary<string, Folder> folder_map = new Dictionary<string, Folder>();

					// First pass only collects folder names: entry T1/markup.bcf yields folder T1.
					// Root entries and names starting with '/' are skipped, and folder_map keeps
					// first-seen order without duplicates.
					foreach (ZipEntry zipEntry in zipFile)
					{
						int slashIndex = zipEntry.Name.IndexOf('/');
						if (slashIndex > 0)
						{
							string folder_name = zipEntry.Name.Substring(0, slashIndex);
							if (!folder_map.ContainsKey(folder_name))
							{
								Folder folder = new Folder();
								folder.Name = folder_name;
								folders.Add(folder);
								folder_map.Add(folder_name, folder);
							}
						}
					}

					{
						// Folders are loaded in a second pass while the zip is still open, since
						// each reads its entries by name through the same ZipFile.
						foreach (Folder folder in folders)
						{
							folder.Load(zipFile, tmpBuf);
						}
					}
				}
                return true;
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("BCFFile.Load error: {0}", ex.ToString());
                return false;
            }
            finally
            {
                // The buffer is released whether the call succeeded or failed.
                tmpBuf = null;
            }
        }

        /// <summary>
        /// Requires folders to be set; a null list throws inside the try, and the method then
        /// returns false.
        /// </summary>
        public bool Save(string path_bcfzip)
        {
			try
			{
				using (ZipFile zipFile = ZipFile.Create(path_bcfzip))
				{
					tmpBuf = new byte[16 * 1024]; //16KB

					// Folder.Save only adds entries between BeginUpdate and CommitUpdate, and the
					// archive is written when the update is committed.
					zipFile.BeginUpdate();

					foreach (Folder folder in folders)
					{
						folder.Save(zipFile, tmpBuf);
					}

					zipFile.CommitUpdate();
				}

				return true;
			}
			catch (System.Exception ex)
			{
				System.Console.WriteLine("BCFFile.Save error: {0}", ex.ToString());
				return false;
			}
			finally
			{
				tmpBuf = null;
			}
        }
    }

    /// <summary>
    /// An in-memory copy of data that SharpZipLib reads when an added entry is written. With a null
    /// source it starts empty for the caller to fill, e.g. by serializing XML into stream and
    /// rewinding it.
    /// </summary>
    internal class StreamDataSource : IStaticDataSource
    {
        /// <summary>
        /// Initialise a new instance of <see cref="StreamDataSource"/>
        /// </summary>
        /// <param name="from_stream">The stream whose content is copied as the data source, or null for an empty one.</param>
        /// <param name="tmpBuf">The buffer used while copying.</param>
        public StreamDataSource(Stream from_stream, byte[] tmpBuf)
        {
			this.stream = new MindTouch.IO.ChunkedMemoryStream();
			if (from_stream != null)
			{
				// A non-seekable source is copied from its current position.
				if (from_stream.CanSeek)
					from_stream.Position = 0;
				ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(from_stream, this.stream, tmpBuf);
				this.stream.Position = 0;
			}
        }

        #region IStaticDataSource Members
        /// <summary>
        /// Get a <see cref="Stream"/> providing data.
        /// </summary>
        /// <returns>Returns a <see cref="Stream"/> for reading data.</returns>
        public Stream GetSource()
        {
            return stream;
        }
        #endregion

        /// <summary>
        /// Public so Folder.Save can serialize straight into it; GetSource returns this same
        /// stream.
        /// </summary>
        public MindTouch.IO.ChunkedMemoryStream stream;
    }
}
