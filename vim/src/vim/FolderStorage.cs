/*
 * Gives one way to read a scene definition and its entries, whether they are plain files in a
 * project folder or entries in a zip archive. The base class's entry methods return null or false,
 * and each subclass overrides what its store supports. FolderStorage maps an entry name to a file
 * under the scene directory, trying a branch subfolder first when one is set. ZipStorage prefixes
 * the name with SceneDirName and reads it from the archive. Both Open methods deserialize the
 * scene definition at once, so the storage they return has sceneDef set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ralveto;
using cytatec;

namespace vim
{
	/// <summary>
	/// A wrapper for a .vim file, or a folder/project structure that appears exactly the same as a folder containing the scene file
	/// </summary>
	public abstract class Storage
	{
		/// <summary>
		/// The actual scene definition
		/// </summary>
		public SceneDef sceneDef { get; protected set; }

		/// <summary>
		/// The location of the scene definition relative to the root of the project
		/// </summary>
		public const string SceneDirName = ".scene/viewer/";
		public const string SceneFileName = "scene";
		/// <summary>
		/// Resolves to ".scene/viewer/scene". ZipStorage.Open looks this name up to decide whether
		/// the archive holds a scene at all.
		/// </summary>
		public const string ScenePathName = SceneDirName + SceneFileName;

		public virtual Stream CreateEntry(string path) { return null; }

		public virtual Stream OpenEntry(string path) { return null; }

		public virtual object UpdateMonitor { get { return updateMonitor; } }
		object updateMonitor = new object();

		public virtual void AddUpdateEventHandler(ICSharpCode.SharpZipLib.Zip.UpdateEventHandler handler)
		{
		}

		public virtual bool GetEntryFileInfo(string path, out string fullFileName, out long offset)
		{
			fullFileName = null;
			offset = 0;
			return false;
		}

		public virtual void Close()
		{
		}

		protected Storage() { }
	}

	public class FolderStorage : Storage
	{
		string folderPath { get; set; }
		string branchPath { get; set; }
		string scenePath { get; set; }

		FolderStorage() { }

		/// <summary>
		/// With a branch set, the entry is looked for under folderPath/branchPath/scenePath first.
		/// If no file exists there, it falls back to folderPath/scenePath, so entries missing from
		/// the branch are read from the base folder. Example: folderPath "proj", branchPath "b1"
		/// and entry "scene" try proj/b1/.scene/viewer/scene, then proj/.scene/viewer/scene.
		/// </summary>
		public string EntryFullFileName(string path)
		{
			string fullFileName = null;
			if (!string.IsNullOrEmpty(branchPath))
			{
				fullFileName = Path.Combine(folderPath, branchPath);
				fullFileName = Path.Combine(fullFileName, scenePath);
				fullFileName = Path.Combine(fullFileName, path);
				if (!File.Exists(fullFileName))
				{
					fullFileName = Path.Combine(folderPath, scenePath);
					fullFileName = Path.Combine(fullFileName, path);
				}
			}
			else
			{
				fullFileName = Path.Combine(folderPath, scenePath);
				fullFileName = Path.Combine(fullFileName, path);
			}
			return fullFileName;
		}

		/// <summary>
		/// Unlike EntryFullFileName there is no fallback: with a branch set, new entries always go
		/// into the branch directory, which must already exist. File.Create overwrites an existing
		/// file.
		/// </summary>
		public override Stream CreateEntry(string path)
		{
			string fullFileName = null;
			if (!string.IsNullOrEmpty(branchPath))
			{
				fullFileName = Path.Combine(folderPath, branchPath);
				fullFileName = Path.Combine(fullFileName, scenePath);
				fullFileName = Path.Combine(fullFileName, path);
			}
			else
			{
				fullFileName = Path.Combine(folderPath, scenePath);
				fullFileName = Path.Combine(fullFileName, path);
			}
			return File.Create(fullFileName);
		}

		public override Stream OpenEntry(string path)
		{
			return File.Open(EntryFullFileName(path), FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		/// <summary>
		/// An entry here is a whole file, so the offset is always 0. The result is true even when
		/// the file does not exist.
		/// </summary>
		public override bool GetEntryFileInfo(string path, out string fullFileName, out long offset)
		{
			fullFileName = EntryFullFileName(path);
			offset = 0;
			return true;
		}

		public override void Close()
		{
		}

		/// <param name="sceneFileName">the filename of a scene file (with optional branch path)</param>
		public static FolderStorage Open(string folderPath, string sceneFileName = SceneFileName)
		{
			var s = new FolderStorage();
			s.folderPath = folderPath;
			s.scenePath = SceneDirName;
			// The directory part of sceneFileName becomes the branch. For the default "scene" it
			// is empty, so only the base path is used. For "b1/scene" the branch is "b1" and the
			// entry name is "scene".
			s.branchPath = Path.GetDirectoryName(sceneFileName);
			var scd = Path.GetFileName(sceneFileName);
			// Throws if the scene file exists in neither the branch nor the base location, because
			// OpenEntry uses FileMode.Open.
			using (var stream = s.OpenEntry(scd))
			{
				s.sceneDef = SceneDef.Deserialize(stream);
			}
			return s;
		}

		/// <summary>
		/// Destructive: any existing folder at folderPath is deleted with its contents before being
		/// recreated. folderPath is the scene folder itself (Open's folderPath + SceneDirName), so
		/// scenePath is empty here and branchPath stays null.
		/// </summary>
		public static FolderStorage Create(string folderPath)
		{
			var s = new FolderStorage();
			s.folderPath = folderPath;
			s.scenePath = "";
			var sceneDef = s.sceneDef = new SceneDef();

			if (Directory.Exists(folderPath))
			{
				Directory.Delete(folderPath, true);
			}
			Directory.CreateDirectory(folderPath);

			// A fresh scene is version 1.0 with every list empty rather than null. Nothing is
			// written to disk here; only the empty directory exists when Create returns.
			sceneDef.major_version = 1;
			sceneDef.minor_version = 0;
			sceneDef.environment = new EnvironmentDef();

			sceneDef.blobs = new List<BlobDef>();
			sceneDef.objectsCollider = new List<ObjectColliderDef>();
			sceneDef.objectsDescrip = new List<ObjectDescripDef>();
			sceneDef.colliders = new List<ColliderDef>();
			sceneDef.objects = new List<ObjectDef>();
			sceneDef.meshes = new List<MeshDef>();
			sceneDef.materials = new List<MaterialDef>();
			sceneDef.textures = new List<TextureDef>();
			sceneDef.lightMaps = new List<TextureDef>();

			return s;
		}
	}

	/// <summary>
	/// CreateEntry is not overridden, so on an archive it returns the base class's null.
	/// </summary>
	public class ZipStorage : Storage
	{
		ZipStorage() { }

		public ZipManager project { get; protected set; }

		public override Stream OpenEntry(string path)
		{
			var fn = SceneDirName + path;
			DateTime date;
			return project.GetFileStream(fn, out date, false);
		}

		public override object UpdateMonitor { get { return project.zipFile.UpdateMonitor; } }

		public override void AddUpdateEventHandler(ICSharpCode.SharpZipLib.Zip.UpdateEventHandler handler)
		{
			project.zipFile.updateEvent += handler;
		}

		/// <summary>
		/// get what you need to memory map the entry directly from the base file
		/// </summary>
		public override bool GetEntryFileInfo(string path, out string fullFileName, out long offset)
		{
			fullFileName = project.ZIPFilename;
			long size, compressedSize;
			ICSharpCode.SharpZipLib.Zip.CompressionMethod method;
			offset = project.zipFile.LocateEntry(SceneDirName + path, out size, out compressedSize, out method);
			// Succeeds only when the entry exists and is stored uncompressed, because only then
			// are the bytes at offset in the archive file the entry's own bytes. A compressed
			// entry gives false.
			return offset >= 0 && method == ICSharpCode.SharpZipLib.Zip.CompressionMethod.Stored;
		}

		public static ZipStorage Open(ZipManager project)
		{
			// A -1 result means the archive holds no scene definition, and null is returned
			// instead of a storage.
			if (project.zipFile.LocateEntry(ScenePathName) == -1)
				return null;

			var s = new ZipStorage();
			s.project = project;
			using (var stream = s.OpenEntry(SceneFileName))
			{
				s.sceneDef = SceneDef.Deserialize(stream);
			}
			return s;
		}
	}
}
