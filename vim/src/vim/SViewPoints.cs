/*
 * Holds a list of viewpoints plus the guid of the home viewpoint, and reads and writes them in
 * protocol buffer wire format using the same three deserialize loops as the sheet nodes. Its
 * static helpers store an exporter's 3D viewpoints and sheet images into a project. SaveToProject
 * gives duplicate viewpoint names a counter, keeps the project path of items already present by
 * guid, and sets the home viewpoint when the last revision has none. It then adds each sheet whose
 * image and thumbnail files exist and finally removes the exporter's image folder through
 * DeleteTempFiles.
 */
namespace vim
{
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;


/// <summary>
/// List of view points
/// </summary>
public class SViewPoints
{

	/// <summary>
	/// Gets or sets the viewpoints.
	/// </summary>
	/// <value>The viewpoints.</value>
	public List<SViewPoint> viewpoints { get; set; }

	/// <summary>
	/// Gets or sets the home viewpoint guid.
	/// </summary>
	/// <value>The home viewpoint guid.</value>
	public String homeGuid { get; set; }

	/// <summary>
	/// Used to create an empty
	/// </summary>
	public SViewPoints() {
	}

	#region DESERIALIZE

	public static SViewPoints Deserialize(Stream stream)
	{
		SViewPoints instance = new SViewPoints();
		Deserialize(stream, instance);
		return instance;
	}

	public static SViewPoints DeserializeLengthDelimited(Stream stream)
	{
		SViewPoints instance = new SViewPoints();
		DeserializeLengthDelimited(stream, instance);
		return instance;
	}

	public static SViewPoints DeserializeLength(Stream stream, int length)
	{
		SViewPoints instance = new SViewPoints();
		DeserializeLength(stream, length, instance);
		return instance;
	}

	public static SViewPoints Deserialize(byte[] buffer)
	{
		SViewPoints instance = new SViewPoints();
		using (var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	public static SViewPoints Deserialize(byte[] buffer, SViewPoints instance)
	{
		using (var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	/// <summary>
	/// Only field 1 (key 10, length-delimited viewpoints) and field 3 (key 26, string) are read.
	/// Anything else, including field 2, goes through ReadKey and SkipKey.
	/// </summary>
	public static SViewPoints Deserialize(Stream stream, SViewPoints instance)
	{
		if(instance.viewpoints == null)
			instance.viewpoints = new List<SViewPoint>();
		while(true)
		{
			int keyByte = stream.ReadByte();
			if(keyByte == -1)
				break;

			switch (keyByte)
			{
				case 10:
					instance.viewpoints.Add(SViewPoint.DeserializeLengthDelimited(stream));
					continue;
				case 26:
					instance.homeGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				
			}

			var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
			if (key.Field == 0)
				throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		}
		return instance;	
	}

	public static SViewPoints DeserializeLengthDelimited(Stream stream, SViewPoints instance)
	{
		if(instance.viewpoints == null)
			instance.viewpoints = new List<SViewPoint>();
		// The bound is the varint prefix plus the position after reading it; reading past it
		// throws, and reading exactly up to it ends the loop.
		long length = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
		long limit = stream.Position + length;
		while(true)
		{
			if (stream.Position >= limit)
			{
				if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();

			switch (keyByte)
			{
				case 10:
					instance.viewpoints.Add(SViewPoint.DeserializeLengthDelimited(stream));
					continue;
				case 26:
					instance.homeGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				
			}

			var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
			if (key.Field == 0)
				throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		}
		return instance;	
	}

	public static SViewPoints DeserializeLength(Stream stream, int length, SViewPoints instance)
	{
		if(instance.viewpoints == null)
			instance.viewpoints = new List<SViewPoint>();
		// The caller gives the length, so no prefix is read; the rest matches the length-delimited
		// loop.
		long limit = stream.Position + length;
		while(true)
		{
			if (stream.Position >= limit)
			{
				if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();

			switch (keyByte)
			{
				case 10:
					instance.viewpoints.Add(SViewPoint.DeserializeLengthDelimited(stream));
					continue;
				case 26:
					instance.homeGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				
			}

			var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
			if (key.Field == 0)
				throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		}
		return instance;	
	}
	#endregion
	#region SERIALIZE

	/// <summary>
	/// An instance with null viewpoints and null homeGuid serializes to zero bytes.
	/// </summary>
	public static void Serialize(Stream stream, SViewPoints instance)
	{
		if(instance.viewpoints != null)
		{
			foreach(var i in instance.viewpoints)
			{
				stream.WriteByte(10);
				using (var ms = new MemoryStream())
				{
					SViewPoint.Serialize(ms, i);
					// The nested viewpoint is measured in a scratch stream so its length prefix
					// can be written before its bytes; only the first Length bytes of GetBuffer
					// are copied.
					uint life_for_extensibility = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, life_for_extensibility);
					stream.Write(ms.GetBuffer(), 0, (int)life_for_extensibility);
				}
			}
		}

		if (instance.homeGuid != null)
		{
			stream.WriteByte(26);

			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.homeGuid));
		}
	}

	public static byte[] SerializeToBytes(SViewPoints instance)
	{
		using (var ms = new MemoryStream())
		{
			SViewPoints.Serialize(ms, instance);
			return ms.ToArray();
		}
	}
	#endregion

	/// <summary>
	/// Builds " - category - number - name" followed directly by the extension, with no separator
	/// before it. When the sheet's descriptions hold the set-name entry, " - setName" is put in
	/// front. For example, category "A", number "101", name "Plan", extension ".png" and no set
	/// name give " - A - 101 - Plan.png". A null extension falls back to SSheet.IMAGE_EXT.
	/// </summary>
	public static string getSheetImageFileName(SSheet s, string SheetCategoryName, string sheetExt)
	{
		string sheetSetName = null;
		if(s.desc != null && s.desc.descriptions != null)
		{
			// The key contains two non-breaking spaces (U+00A0), and the lookup needs an exact
			// match on that key.
			string key = "IDENTITY DATA\u00A0\u00A0\u00A0Assembly: Name";
			EntryStringString e = s.desc.descriptions.Find(it => it.key == key);
			if(e != null)
				sheetSetName = e.value;
		}
		
		if(sheetExt == null)
			sheetExt = SSheet.IMAGE_EXT;
		
		string formatted = " - {0} - {1} - {2}{3}";
		// Braces in the set name are doubled so string.Format treats them as literal text rather
		// than placeholders.
		if(!string.IsNullOrEmpty(sheetSetName))
			formatted = " - " + sheetSetName.Replace("{", "{{").Replace("}", "}}") + formatted;
		
		return string.Format(formatted, SheetCategoryName, ralveto.Utils.GetValidFileName(s.number), ralveto.Utils.GetValidFileName(s.name), sheetExt );		
	}
	
	
	/// <summary>
	/// Saves the sheets and view points into project file
	/// </summary>
	/// <param name="prj">Destination project</param>
	/// <param name="planeExp">Source sheets/viewpoints</param>
	/// <param name="sourceId">Planes data source id</param>
	/// <param name="overwrite">indicates the behavior when one of sheets/viewpoints is already exists somewhere in the project - overwrite it or not</param>
	public static void SaveToProject(ralveto.Project prj, ralveto.IPlansExporter planeExp, string sourceId, bool overwrite)
	{
		// Viewpoints are handled only when the exporter has them and a project is given.
		if(planeExp.Viewpoints != null && prj != null)
		{
			Dictionary<string, SViewPoint> vps = new Dictionary<string, SViewPoint>();
			foreach(SViewPoint v in planeExp.Viewpoints.viewpoints)
			{
				// Only 3D viewpoints are saved; other view types are skipped.
				if(v.viewType != SViewPoint.ViewType.ThreeD)
					continue;
				string vpname = v.name;
				// A repeated name gets a counter: a second "Front" becomes "Front (1)" and a third
				// "Front (2)", and the loop retries until the key is free. Uniqueness holds only
				// among the viewpoints of this call.
				int i = 0;
				while(vps.ContainsKey(vpname))
					vpname = string.Format("{0} ({1})", v.name, ++i);
				vps[vpname] = v;
				
				// The first path segment is the owning source file name without extension, or
				// sourceId when the viewpoint has none.
				string slideFile = !string.IsNullOrEmpty(v.owningSourceId) ? 
					System.IO.Path.GetFileNameWithoutExtension(v.owningSourceId) : sourceId; // Source id of cad data
				
				ralveto.Project.ViewPoint existingViewPoint = prj.Prj4_GetViewPoint(v.guid, null); // View point with this GUID already exist in project
				// A viewpoint already in the project under the same guid keeps its stored path, so
				// exporting again does not move it; otherwise the path is the source followed by
				// the final name.
				List<string> path = 
					existingViewPoint != null && existingViewPoint.path != null ?
					existingViewPoint.path : 
					new List<string>(2) {slideFile, vpname} 
				;
				// The viewpoint object itself is renamed, so the exporter's list also shows the
				// name with the counter.
				v.name = vpname;
				prj.Prj4_AddCadViewPoint(path, v); 
			}
			
			ralveto.db.ProjectRev rev = prj.Prj4_GetLastRevision();
			// The home viewpoint is set only when there is no revision or the last revision has no
			// home uuid, so an existing home is kept.
			if(rev == null || string.IsNullOrEmpty(rev.home_viewpoint_uuid)) // There is no home viewpoint yet
			{
				prj.Prj4_HomeViewPoint = prj.Prj4_GetViewPoint(planeExp.Viewpoints.homeGuid, null);
			}
		}
		if(planeExp.Sheets != null && planeExp.Sheets.sheets != null && !string.IsNullOrEmpty(planeExp.ImageOptionsFilePath))
		{
			// Sheets with no owning source are grouped under this default label.
			if(string.IsNullOrEmpty(sourceId))
				sourceId = "Cad sheets";
			
			using(var logger = new ralveto.Utils.LogStopwatch("Saving sheets to project", null))
			{
				
				amazon.lib.Log.Write("from path: '{0}'", planeExp.ImageOptionsFilePath);
				foreach(var s in planeExp.Sheets.sheets)
				{
					// A sheet with a temp file uses that file's name; otherwise the name is
					// rebuilt with getSheetImageFileName. Either way, it is looked up inside
					// ImageOptionsFilePath.
					string sheetFileName = !string.IsNullOrEmpty(s.TempFilePath) ? 
						System.IO.Path.GetFileName(s.TempFilePath) :
						getSheetImageFileName(s, planeExp.SheetCategoryName, planeExp.SheetExt)
					;

					string sheetsFile = !string.IsNullOrEmpty(s.owningSourceId) ? 
						System.IO.Path.GetFileNameWithoutExtension(s.owningSourceId) : sourceId; // Source id of cad data
					
					ralveto.Project.Sheet pSheet = prj.Prj4_GetSheet(s.guid, null); // Sheet with this GUID already exist in project
					// A sheet already in the project under the same guid keeps its stored path;
					// otherwise the path is the source followed by the sheet number.
					List<string> path =
						pSheet != null && pSheet.path != null ? 
							pSheet.path : 
							new List<string>(2) {sheetsFile, s.number} 
					;
					
					string sheetPath = System.IO.Path.Combine(planeExp.ImageOptionsFilePath, sheetFileName);
					// A sheet missing either its image or its thumbnail is logged and skipped,
					// never added.
					if(!System.IO.File.Exists(sheetPath))
					{
						amazon.lib.Log.Write("file not found : '{0}'", sheetPath);
						continue;
					}
					
					// The thumbnail name comes from ToThumbnailName applied to the image file
					// name, and its extension is then forced to SSheet.IMAGE_EXT.
					string sheetThumb = System.IO.Path.Combine(planeExp.ImageOptionsFilePath, ralveto.Project.ToThumbnailName(sheetFileName));
					sheetThumb = System.IO.Path.ChangeExtension(sheetThumb, SSheet.IMAGE_EXT);
					if(!System.IO.File.Exists(sheetThumb))
					{
						amazon.lib.Log.Write("thumb file not found : '{0}'", sheetThumb);
						continue;
					}
					
					// For a sheet already in the project, srcTileDescPath is taken from the file
					// name stored for its Sheet-subtype content, when such a location exists.
					if(pSheet != null)
					{
						int vertSrcIdx = pSheet.Body.GetIndexBySubtype(ralveto.Project.ContentSubtype.Sheet);
						var location = pSheet.Body.GetLocation(vertSrcIdx);
						if(location != null)
							s.srcTileDescPath = location.file_name;
					}
					prj.Prj4_AddSheet(s, path, sheetPath, sheetThumb);
				}
			}
			// Runs after every sheet has been processed, including skipped ones, and deletes the
			// whole image folder recursively, so those files are gone once this returns.
			DeleteTempFiles(planeExp);
		}
	}
	
	/// <summary>
	/// Deletion errors are only traced as warnings, so a locked or missing folder does not make
	/// SaveToProject throw.
	/// </summary>
	static void DeleteTempFiles(ralveto.IPlansExporter planesExp)
	{
		if(planesExp == null || string.IsNullOrEmpty(planesExp.ImageOptionsFilePath))
			return;
		try
		{
			System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(planesExp.ImageOptionsFilePath);
			di.Delete(true);
		}
		catch(Exception e)
		{
			System.Diagnostics.Trace.TraceWarning("DeleteTempFiles : " + e.Message);
		}
	}
}
}
