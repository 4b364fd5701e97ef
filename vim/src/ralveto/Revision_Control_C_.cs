/*
 * Keeps the records a revision-controlled project stores and the scene model it describes. Project
 * entries are named as a name plus a revision, date or checksum joined by '/' or '|'.
 * ProjectParams stores project settings as one line of JSON through LitJson and still reads an
 * older three-line layout; members tagged Hidden are left out of that JSON by a skip rule the
 * ProjectParams static constructor installs. SiteLocation writes and reads its four numbers in
 * protocol buffer wire form. The scene classes hold objects, meshes, levels of detail, surfaces,
 * materials, textures and lights. Chunk and Mesh build their binary payload on first request, and
 * the family classes turn an object's or light's contents into a Guid through 64-bit hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Core;
using LitJson;
using SilentOrbit.ProtocolBuffers;
using ralveto.scene;

namespace ralveto
{
/// <summary>
/// Parses and builds entry names. A full entry is a name and a revision joined by '/', while the
/// static helpers also join a name with a date or a checksum by '|'.
/// </summary>
public class ProjectFile
{
    const char SceneDelimiter = '/';
    const char Delimiter = '|';

    public string name;
    public string revision;
    public ProjectFile() {}

    /// <summary>
    /// Requires exactly one '/' in the text: "hall/42" gives name "hall" and revision "42", while
    /// "a/b/c", "hall" or an empty or null text throws ArgumentException.
    /// </summary>
    public ProjectFile(string str)
    {
        if (string.IsNullOrEmpty(str))
            throw new ArgumentException("Invalid argument to create File for Revision Control!");

        string[] a = str.Split(SceneDelimiter);
        if (a.Length != 2)
            throw new ArgumentException("Invalid argument to create File for Revision Control!");

        name = a[0];
        revision = a[1];
    }

    public override string ToString()
    {
        // Rebuilds the text the string constructor accepts, so new ProjectFile(f.ToString())
        // reproduces name and revision as long as neither contains '/'.
        return name + SceneDelimiter + revision;
    }

    public static string MakeNameDate(string name, DateTime date)
    {
        // The "s" format gives the sortable year-month-day, 'T', hour:minute:second pattern
        // without a time zone, which ExtractNameAndDate later parses back.
        return name + Delimiter + date.ToString("s");
    }

    public static string MakeNameCrc(string name, long crc)
    {
        // The checksum is written in decimal, with a leading minus sign when it is negative.
        return name + Delimiter + crc;
    }

    public static string ExtractName(string fullName)
    {
        // The last '|' wins, and '/' is searched for only when there is no '|': "a/b|7" gives
        // "a/b" and "hall/42" gives "hall"; a text with neither separator throws.
        int i = fullName.LastIndexOf(Delimiter);
        if (i < 0)
        {
            i = fullName.LastIndexOf(SceneDelimiter);
            if (i < 0)
                throw new ArgumentException(string.Format("Invalid argument to get project name for Revision Control: {0}", fullName));
        }
        return fullName.Substring(0, i);
    }

    public static string ExtractNameAndSecond(string fullName, out string second)
    {
        int i = fullName.LastIndexOf(Delimiter);
        if (i < 0)
        {
            i = fullName.LastIndexOf(SceneDelimiter);
            if (i < 0)
                throw new ArgumentException(string.Format("Invalid argument to get project name for Revision Control: {0}", fullName));
        }
        // second gets everything after the chosen separator and may be empty, so "hall|" returns
        // "hall" with second "". Every path that does not throw assigns the out value.
        second = fullName.Substring(i+1);
        return fullName.Substring(0, i);
    }


    static public string ExtractNameAndDate(string fullName, out DateTime date)
    {
        string dateStr;
        var name = ExtractNameAndSecond(fullName, out dateStr);

        // An unparsable or empty second part falls back to the current local time instead of
        // failing, so the returned date is always set.
        if (!DateTime.TryParse(dateStr, out date))
            date = DateTime.Now;

        return name;
    }

}

/// <summary>
/// Groups file names under a type label. items stays null until a caller sets it, and
/// ProjectParams.SaveToStream drops groups whose list is null or empty.
/// </summary>
[Serializable]
public class MiscFilesGroup
{
    static MiscFilesGroup dummy = new MiscFilesGroup();
    public string type;
    public List<string> items;

    public MiscFilesGroup()
    {
        type = string.Empty;
    }
    public MiscFilesGroup(string cat)
    {
        type = cat;
    }
}

[Serializable]
public class ProjectParams
{
    [Hidden]
    public const string VzrDir = ".vzr/";
    [Hidden]
    public const string EntriesFileName = ".vzr/entries";
    [Hidden]
    public static string ClassVersion;

    /// <summary>
    /// Takes ClassVersion at construction. The static constructor runs before any instance
    /// initializer, so new instances start at "v2.02" unless ClassVersion has been changed since;
    /// JSON input replaces it with the stored value.
    /// </summary>
    public string version = ClassVersion;
    public string revision = "0";
    public int viewerRevision = -1;
    public int vimedRevision = -1;
    public int skyRevision = -1;
    public int watermarkRevision = -1;
    public int settingsRevision = -1;
    [Hidden]
    public DateTime localDate;
    public string revisionBeforeDetaching = string.Empty;
    public string bucketNameBeforeDetaching = string.Empty;

    public long vimedCRC = 0;
    public long skyCRC = 0;
    public long watermarkCRC = 0;
    public long settingsCRC = 0;
    public string author;
    public string creator;
    public string syncDate;
    public string bucketName;
    public string lastScene;
    public string revitFilePath;
    public bool incompleted;
    public string title;
    public string campos; // camera location
    public string homeViewpointId;
    public bool needBake = false;
    public Tags tags;
    public bool needCommit = false;
    
    public bool? noSyncVimed;

    public CloudStorage cloudStorage;                   // web api for storaging 
    public List<MiscFilesGroup> miscFiles;
    public List<string> sourceIdList;                     // list of file ids for source files
    public string mainSceneSourceId;

    public vim.SPermissions Permissions;
    public int license_id = 0; //for licensed projects
    public vim.UserInfo.UserRole license_role;

    static ProjectParams()
    {
        ClassVersion = "v2.02";

        // Installs the skip rule only when no other rule is set, so the Hidden attribute is
        // honoured through this hook only if this is the first rule assigned.
        if (JsonMapper.IsMemberSkiped == null)
            JsonMapper.IsMemberSkiped =
                info => (Attribute.GetCustomAttribute(info, typeof(HiddenAttribute))) != null;
    }

    // Compares two version texts ("v4.00") by the number before the dot, so "v10.00" follows "v4.00";
    // texts of the same major number, or with none to read, compare as strings.
    public static int CompareVersions(string a, string b)
    {
        int x, y;
        // Example: "v2.10" against "v2.02" parses 2 and 2, falls through to string.Compare and
        // orders "v2.02" first; a null on either side also goes to string.Compare.
        if (a != null && b != null && int.TryParse(a.TrimStart('v').Split('.')[0], out x)
            && int.TryParse(b.TrimStart('v').Split('.')[0], out y) && x != y)
            return x.CompareTo(y);
        return string.Compare(a, b);
    }

    public string GetLocalStoragePath()
    {
        // Returns null when no cloud storage is set, rather than throwing.
        if (cloudStorage == null)
            return null;

        return cloudStorage.localDir;
    }

    public void SetLastScene(string sceneName, DateTime date)
    {
        // Only a date strictly after localDate updates lastScene; an equal or older date keeps the
        // previous value.
        if (date > localDate)
            lastScene = sceneName;
    }

    [Hidden]
    public bool SyncVimed
    {
        // Reads as true unless noSyncVimed is explicitly true, so a value missing from the JSON
        // keeps syncing on.
        get { return !noSyncVimed.HasValue || !noSyncVimed.Value; }
    }

    [Hidden]
    public bool Empty
    {
        // A project without a bucket name counts as empty.
        get { return string.IsNullOrEmpty(bucketName); }
    }

    public ProjectParams Clone()
    {
        // Copies by a JSON round trip, so the clone shares no references with this instance.
        // Members the skip rule hides, such as localDate, come back at their defaults.
        string json = JsonMapper.ToJson(this);
        return JsonMapper.ToObject<ProjectParams>(json);
    }

    public static ProjectParams Create(Stream stream, DateTime dt)
    {
        // A null stream gives default parameters stamped with dt.
        if (stream == null)
        {
            var pp = new ProjectParams();
            pp.localDate = dt;
            return pp;
        }

        var reader = new StreamReader(stream);
        string firstLine = reader.ReadLine();
        //check this is json format
        if (firstLine.Contains("version"))
        {
            // The whole JSON document is expected on the first line, because SaveToStream writes
            // it with a single WriteLine. In the legacy layout the first line holds a revision
            // text, and the "version" test tells the two layouts apart.
            var json = firstLine;
            ProjectParams result = JsonMapper.ToObject<ProjectParams>(json);
            result.localDate = dt;
            return result;
        }

        // Legacy layout: three lines holding revision, author and bucket name; ReadLine returns
        // null for any line missing at the end of the stream.
        var pp2 = new ProjectParams();
        pp2.revision = firstLine;
        pp2.author = reader.ReadLine();
        pp2.bucketName = reader.ReadLine();
        pp2.syncDate = pp2.localDate.ToString("s");

        return pp2;
    }

    public Stream SaveToStream()
    {
        // Prunes this instance's own list before writing, so calling SaveToStream changes
        // miscFiles.
        if (miscFiles != null)
            for (int i = 0; i < miscFiles.Count; i++)
            {
                if (miscFiles[i].items == null || miscFiles[i].items.Count == 0)
                {
                    miscFiles.RemoveAt(i);
                    // Steps back after a removal so that the element which shifted into slot i is
                    // checked too: with groups [empty, empty, full], both empty ones are removed
                    // and only the full one remains.
                    i--;
                }
            }

        string json = JsonMapper.ToJson(this);
        var memStream = new MemoryStream();
        var writer = new StreamWriter(memStream);

        // WriteLine ends the JSON with a line break, so Create's ReadLine reads it back as one
        // line.
        writer.WriteLine(json);
        // Flush pushes the writer's buffer into memStream. The writer is not disposed, because
        // disposing it would close the stream being returned.
        writer.Flush();
        // Rewinds so the caller reads from the first byte.
        memStream.Position = 0;
        return memStream;        
    }

    /// <summary>
    /// Maps the file extension of revitFilePath, ignoring case, to a number: "Model.RVT" gives 1,
    /// ".skp" 2, ".fbx" 3, any of ".nwc", ".nwd" or ".nwf" 4, ".dwg" 5, ".ifc" 6 and ".pla" 7,
    /// while any other extension or an empty path gives 0.
    /// </summary>
    public int MadeBy()
    {
        if (string.IsNullOrEmpty(revitFilePath))
            return 0;

        if (revitFilePath.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
            return 1;
        if (revitFilePath.EndsWith(".skp", StringComparison.OrdinalIgnoreCase))
            return 2;
        if (revitFilePath.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase))
            return 3;

        var navisList = new string[] { ".nwc", ".nwd", ".nwf" };
        foreach (var str in navisList)
            if (revitFilePath.EndsWith(str, StringComparison.OrdinalIgnoreCase))
                return 4;
        
        if (revitFilePath.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            return 5;
        if (revitFilePath.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
            return 6;
        if (revitFilePath.EndsWith(".pla", StringComparison.OrdinalIgnoreCase))
            return 7;

        return 0;
    }

    [Serializable]
    public class Tags
    {
        public int ver;
        public string[] data;

        public Tags()
        {
        }
    }

    [Serializable]
    public class CloudStorage
    {
        public string api;          // cloud api 
        public string localDir;     // path to local directory

        public CloudStorage()
        {
        }
    }


    [Serializable]
    public struct CamLoc
    {
        public Vector3 pos;
        public Vector3 dir;
        public Vector3 up;

        /// <summary>
        /// Pose used when campos cannot be read: at the origin, facing +x, with +y up.
        /// </summary>
        public static CamLoc Zero()
        {
            return new CamLoc()
            {
                pos = new Vector3(0, 0, 0),
                dir = new Vector3(1, 0, 0),
                up = new Vector3(0, 1, 0)
            };
        }
    }

    /// <summary>
    /// Parses campos as JSON into a CamLoc. A parse exception, or a null pos, dir or up, yields the
    /// Zero pose and false. loc is assigned on every path.
    /// </summary>
    public bool GetCameraLoc(out CamLoc loc)
    {
        try
        {
            loc = JsonMapper.ToObject<CamLoc>(campos);
        }
        catch
        {
            loc = CamLoc.Zero();
            return false;
        }
        if (loc.pos == null || loc.dir == null || loc.up == null)
        {
            loc = CamLoc.Zero();
            return false;
        }
        return true;
    }

}

}

namespace vim
{

/// <summary>
/// Site coordinates in protocol buffer wire form: each of the four doubles is written under a
/// one-byte key followed by eight bytes. PlaceName takes no part in reading or writing, so it does
/// not survive a round trip.
/// </summary>
public class SiteLocation
{

	public double Latitude { get; set;}

	public double Longitude { get; set;}

	public double Angle { get; set;}

	public double Elevation { get; set;}

	public string PlaceName;

	
	/// <summary>
	/// Reads until the stream ends, so the message must be the last content in the stream.
	/// </summary>
	public static vim.SiteLocation Deserialize(Stream stream)
	{
		vim.SiteLocation instance = new vim.SiteLocation();
		Deserialize(stream, instance);
		return instance;
	}
	
	/// <summary>
	/// Expects a varint length prefix before the fields.
	/// </summary>
	public static vim.SiteLocation DeserializeLengthDelimited(Stream stream)
	{
		vim.SiteLocation instance = new vim.SiteLocation();
		DeserializeLengthDelimited(stream, instance);
		return instance;
	}
	
	public static vim.SiteLocation DeserializeLength(Stream stream, int length)
	{
		vim.SiteLocation instance = new vim.SiteLocation();
		DeserializeLength(stream, length, instance);
		return instance;
	}

	public static vim.SiteLocation Deserialize(byte[] buffer)
	{
		vim.SiteLocation instance = new vim.SiteLocation();
		using (var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	public static vim.SiteLocation Deserialize(byte[] buffer, vim.SiteLocation instance)
	{
		using (var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	/// <summary>
	/// The overloads that take an instance fill it in place, so fields absent from the input keep
	/// their earlier values. The reader is not disposed, since that would close the caller's
	/// stream.
	/// </summary>
	public static vim.SiteLocation Deserialize(Stream stream, vim.SiteLocation instance)
	{
		BinaryReader br = new BinaryReader(stream);
		while(true)
		{
			int keyByte = stream.ReadByte();
			
			// Reaching the end of the stream here is the normal end of the message.
			if (keyByte == -1)
				break;
			
			// Fast path for the four known keys. A key byte is the field number times eight plus
			// the wire type, so 9, 17, 25 and 33 are fields 1 to 4 with wire type 1, the 64-bit
			// kind, each followed by an eight-byte little-endian double.
			switch (keyByte)
			{
				case 9:
					instance.Latitude = br.ReadDouble();
					continue;
				case 17:
					instance.Longitude = br.ReadDouble();
					continue;
				case 25:
					instance.Angle = br.ReadDouble();
					continue;
				case 33:
					instance.Elevation = br.ReadDouble();
					continue;
				
			}
			
			
			// Any other byte starts a general key, possibly several bytes long. ProtocolParser
			// decodes it so the field can be skipped according to its wire type. A repeated known
			// field overwrites the earlier value.
			var key = ProtocolParser.ReadKey((byte)keyByte, stream);
			switch (key.Field)
			{
				// Field 0 is not valid in the wire format, so it signals a corrupt or misaligned
				// stream.
				case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				default:
					ProtocolParser.SkipKey(stream, key);
					break;
			}
		}
		return instance;
	}

	public static vim.SiteLocation DeserializeLengthDelimited(Stream stream, vim.SiteLocation instance)
	{
		BinaryReader br = new BinaryReader(stream);
		// The prefix counts the bytes that follow it. A one-byte prefix of 36 read at position 10
		// leaves the stream at 11, so limit is 47, which covers exactly the 36 bytes Serialize
		// produces for four nine-byte fields. Using Position requires a seekable stream.
		long limit = ProtocolParser.ReadUInt32(stream);
		limit+= stream.Position;
		while(true)
		{
			// Landing exactly on limit ends the message; passing it means a field ran beyond the
			// declared length.
			if (stream.Position >= limit)
			{
				if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			int keyByte = stream.ReadByte();
			// Unlike Deserialize(Stream), reaching the end of the stream before limit is an error
			// here.
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			
			switch (keyByte)
			{
				case 9:
					instance.Latitude = br.ReadDouble();
					continue;
				case 17:
					instance.Longitude = br.ReadDouble();
					continue;
				case 25:
					instance.Angle = br.ReadDouble();
					continue;
				case 33:
					instance.Elevation = br.ReadDouble();
					continue;
				
			}
			
			
			var key = ProtocolParser.ReadKey((byte)keyByte, stream);
			switch (key.Field)
			{
				case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				default:
					ProtocolParser.SkipKey(stream, key);
					break;
			}
		}
		return instance;
	}

	public static vim.SiteLocation DeserializeLength(Stream stream, int length, vim.SiteLocation instance)
	{
		BinaryReader br = new BinaryReader(stream);
		// Uses the same bounds as the length-delimited form, but the caller supplies the length
		// instead of the stream.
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
				case 9:
					instance.Latitude = br.ReadDouble();
					continue;
				case 17:
					instance.Longitude = br.ReadDouble();
					continue;
				case 25:
					instance.Angle = br.ReadDouble();
					continue;
				case 33:
					instance.Elevation = br.ReadDouble();
					continue;
				
			}
			
			
			var key = ProtocolParser.ReadKey((byte)keyByte, stream);
			switch (key.Field)
			{
				case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				default:
					ProtocolParser.SkipKey(stream, key);
					break;
			}
		}
		return instance;
	}
	
	/// <summary>
	/// Writes all four fields in field order, zeros included, so the output is always 36 bytes.
	/// There is no length prefix, so the output pairs with Deserialize or with DeserializeLength
	/// and a length of 36, not with DeserializeLengthDelimited.
	/// </summary>
	public static void Serialize(Stream stream, vim.SiteLocation instance)
	{
		var bw = new BinaryWriter(stream);
		stream.WriteByte(9);
		bw.Write(instance.Latitude);
		stream.WriteByte(17);
		bw.Write(instance.Longitude);
		stream.WriteByte(25);
		bw.Write(instance.Angle);
		stream.WriteByte(33);
		bw.Write(instance.Elevation);
	}

	/// <summary>
	/// ToArray copies the written bytes before the stream is disposed.
	/// </summary>
	public static byte[] SerializeToBytes(vim.SiteLocation instance)
	{
		byte[] result;
		using (var ms = new MemoryStream())
		{
			Serialize(ms, instance);
			result = ms.ToArray();
		}
		return result;
	}

}

}

public static class Revision
{
    public static string revisionN = "4.3.38068";
}
namespace ralveto.scene
{

/// <summary>
/// Marks members for the skip rule installed by the ProjectParams static constructor, which
/// excludes any member carrying this attribute from JSON.
/// </summary>
public class HiddenAttribute : JsonAttribute
{
}

public abstract class Chunk2
{
    virtual public object Data
    {
        get { return null;  }
    }
}

/// <summary>
/// Base for scene elements whose binary payload can be supplied on demand through one static event
/// shared by every chunk.
/// </summary>
public abstract class Chunk
{
    public delegate string ChunkDataEventHandler(Chunk sender);

    /// <summary>
    /// The event is static, so a handler added here serves every chunk type; with several handlers,
    /// the value returned by the last one invoked is used.
    /// </summary>
    public static event ChunkDataEventHandler chunkDataEvent;

    [Hidden]
    public ulong Hash;

    protected object data;

    [Hidden]
    public virtual object Data
    {
        get
        {
            // The handler is asked only while data is null. Its result is cached, so a null result
            // makes the next read ask again.
            if (data == null && chunkDataEvent != null)
            {
                return data = chunkDataEvent(this);
            }
            return data;
        }
    }

    /// <summary>
    /// Setting data back to null turns the lazy lookup on again for the next Data read.
    /// </summary>
    public void SetData(object data)
    {
        this.data = data;
    }
}

}

namespace ralveto.scene
{

public class Header
{
    public static readonly char[] Signature = new []{'V', 'I', 'B', '\0'};

    public static int CurrentVersion = 13;

    /// <summary>
    /// Copies CurrentVersion at construction, so changing the static later affects only headers
    /// created afterwards.
    /// </summary>
    public int Version = CurrentVersion;
}

}
namespace ralveto.scene
{
public class Environment
{
    public enum LightingType
    { 
        NONE = 0,
        AMBIENT_MAP,
        LIGHT_MAP
    }

    /// <summary>
    /// Each instance gets a fresh random Id.
    /// </summary>
    public Guid Id = Guid.NewGuid();

    public string RevitFileName = string.Empty;

    public string ExportedFileName = string.Empty;

    public LightingType Lighting;

    public string SkyBoxName = string.Empty;

    public bool DrawSunAndMoon;

    public int Month;

    public int Day;

    public int Hour;

    public int Minutes;

    public int Latitude;

    public int Rotation;

    public Vector3 CameraPos;

    public Vector3 CameraForward;

    public Vector3 CameraUp;

    public bool ProcessedInProducer;

    public int[] SkyBoxTexturesId;
	
    public double EastWest;

    public double NorthSouth;

    public double Angle;

    public double Elevation;
}
}
namespace ralveto.scene
{

/// <summary>
/// Base for the JSON marker attributes: they may be placed on fields and properties, at most once
/// per member.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
public abstract class JsonAttribute : Attribute
{
}
}
namespace ralveto.scene
{

public class SceneIdAttribute : JsonAttribute
{
}
}
namespace ralveto.scene
{

using System;
using System.Collections.Generic;

public class Light : Chunk
{
	public enum Type 
	{
		POINT,
		DIRECTIONAL,
		SPOT
	}

	public int objCount;

	public Vector3 Direction;

	public Vector3 Position;

	public Byte isOn;

	public Color Color;

	public Type LightType = Type.POINT;

	public float Intensity = 1.0f;

	public float Range  = 1.0f;

	public float SpotAngle;

	public float Tilt;

	public Matrix3x3 rotation = new Matrix3x3();
}
}
namespace ralveto.scene
{

public class LightMap
{
    public int LightMapTextureId = -1;
    public Vector2 Offset = new Vector2 {x = 0, y = 0};
    public Vector2 Scale = new Vector2 {x = 1, y = 1};
}
}
namespace ralveto.scene
{

using System;
using System.Collections.Generic;

public class Object : Chunk
{
	public enum Type 
	{
		TOPOGRAPHY,
		WALLS,
		FLOORS,
		CEILINGS,
		ROOFS,
		PADS,
		STAIRS,
		COLUMNS,
		RAILINGS,
		DOORS,
		WINDOWS,
		FURNITURE,
		PLANTING,
		ENTOURAGE,
		ACCESSORIES,
        ANOTHER
	}
    public LightMap[] lightMaps;

    [Hidden]
    public Int32 Id;

    /// <summary>
    /// Specifies the mesh this object uses.
    /// </summary>
    [SceneId]
    public Mesh Mesh { get; set; }

    public Type ObjectType = Type.ANOTHER;

    /// <summary>
    /// Each object starts with its own empty descriptor dictionary, so entries added to one object
    /// do not appear on another.
    /// </summary>
    public IDictionary<string, string> Descriptor = new System.Collections.Generic.Dictionary<string, string>();

    public Matrix3x3 Rotation { get; set; }

    public Vector3 Position { get; set; }

    public Vector3 Scale { get; set; }

	/// <summary>
	/// Six entries, all zero at the start, allocated for each instance.
	/// </summary>
	public Vector3[] ambientCube = new Vector3[]{Vector3.zero, Vector3.zero, Vector3.zero,Vector3.zero, Vector3.zero, Vector3.zero};
}
}
namespace ralveto.scene
{

using System.IO;
using MindTouch.IO;

public class Texture : Chunk, ISceneElement
{
    [Hidden]
    public object RawData;
    public string FileName = string.Empty;

    public int Id { get; set;}

    /// <summary>
    /// Returns RawData directly and bypasses the base class cache and chunkDataEvent, so calling
    /// SetData does not change what Data returns for a texture.
    /// </summary>
    [Hidden]
    public override object Data
    {
        get { return RawData; }
    }
}
}
namespace ralveto.scene
{

public class LightMapTexture: Texture
{
    public int Format;
    
}

}
namespace ralveto.scene
{

using System;

public class Material : Chunk, ISceneElement
{
    /// <summary>
    /// Flag values combine with bitwise or, for example AlphaBlend | Additive is 6. Opaque is 0,
    /// the value with no flag set, so HasFlag(Opaque) is true for every value.
    /// </summary>
    [Flags]
    public enum MaterialFlags
    {
        Opaque = 0,
        ApphaTest = 1,
        AlphaBlend = 2,
        Additive = 4
    }

    public enum MaterialType
    {
        GENERIC,
        CERAMIC,
        CONCRETE,
        DECAL,
        GLAZING,
        HARDWOOD,
        MASONRYCMU,
        METAL,
        MIRROR,
        PLASTICVINYL,
        SOLIDGLASS,
        STONE,
        WALLPAINT,
        WATER,
        UNKNOWN,
        GRASS_LOW,
        GRASS_MID,
        GRASS_HIGH
    }

    public enum NormalMapType
    {
        Unknown,
        Heightmap,
        Normalmap
    }

    [Hidden]
    public string elementId;

    public int Id { get; set; }

    public string Name = string.Empty;

    public string AuthorName = "Revit";

    public MaterialFlags Flags;

    public Vector2 Offset = new Vector2(0, 0);

    public Vector2 Scale = new Vector2(1, 1);

    public Vector3 Diffuse;

    public Vector3 Specular;

    public float Transparency;

    public float AlphaTestValue;

    public bool BackfaceCulling = true;

    [SceneId]
    public Texture DiffuseMap;

    [SceneId]
    public Texture SpecularMap;

    [SceneId]
    public Texture NormalMap;

    public float Glossness = 0.6f;

    public float BumpAmount = 3;

    public float Roughness = 0.8f;

    public float Angle;

    public NormalMapType NormalMapTypeValue;

    public MaterialType Type = MaterialType.UNKNOWN;

    /// <summary>
    /// mtGlosness, mtBumpAmount and mtRoughness each hold eighteen values, the same as the number
    /// of MaterialType members.
    /// </summary>
    [Hidden]
    public static float[] mtGlosness = new float[] { 0.1f, 1, 0, 0.2f, 1, 0.2f, 0.1f, 0.8f, 1, 0.6f, 1, 0.2f, 0.3f, 1, 0.1f, 0.2f, 0.2f, 0.2f };
    [Hidden]
    public static float[] mtBumpAmount = new float[] {  1, 1,          1,   1,   0.2f, 0.5f, 1,   0.5f,           1,     1, 0.5f,            1,   0.6f, 1, 0.5f, 1, 1,  1 };
    [Hidden]
    public static float[] mtRoughness = new float[] { 1, 0.7f, 1, 0.9f,         0, 0.8f, 0.7f, 0.1f, 0,  0.4f,             0,   0.7f, 0.8f,   0,   1,   1,   1,   1 };

}
}
namespace ralveto.scene
{

using System;
using System.Collections.Generic;
using System.IO;
using MindTouch.IO;

/// <summary>
/// The mesh payload is its serialized form without the first four bytes, produced on first request
/// through one static scratch stream shared by all meshes.
/// </summary>
public class Mesh : Chunk, ISceneElement
{
    /// <summary>
    /// Shared scratch buffer. Data holds tmpStreamLock whenever it uses the buffer, so concurrent
    /// reads do not interleave their writes.
    /// </summary>
    private static ChunkedMemoryStream tmpStream = new ChunkedMemoryStream();
    private static object tmpStreamLock = new object();

    public int revitId = -1;

    public int Id { get; set; }

    public IList<Lod> Lods { get; private set; }
    
    public Mesh()
    {
        Lods = new List<Lod>();
    }
    
    /// <summary>
    /// Copies length bytes starting at sourceOffset, calling Read until it returns 0; once the
    /// buffer is full, the next call asks for 0 bytes and returns 0, which ends the loop. Example:
    /// a length of 100 read as 64 and then 36 stops on the third call. If the source ends early,
    /// the rest of the buffer stays zero.
    /// </summary>
    private static byte[] CreateBufferFromStream(Stream source, int sourceOffset, int length)
    {
        // source can be ChunkedMemoryStream or MemoryStream
        var buffer = new byte[length];
        bool readNextChunk = true;
        int lengthLeft = length;
        int bufferOffset = 0;
        int serviceOffset = sourceOffset;

        source.Position = sourceOffset;
        while (readNextChunk)
        {
            var charsReaded = source.Read(buffer, bufferOffset, lengthLeft);
            if (charsReaded > 0)
            {
                bufferOffset += charsReaded;
                lengthLeft = length - bufferOffset;
            }
            else break;
        }

        return buffer;
    }

    /// <summary>
    /// Closes the shared scratch stream and starts an empty one, releasing the memory a large mesh
    /// left in it.
    /// </summary>
    public static void CleanupInternalData()
    {
        tmpStream.Close();            
        tmpStream = new ChunkedMemoryStream();
    }

    public override object Data
    {
        get
        {
            // computingData blocks re-entry on this mesh while it serializes. A nested read of
            // Data returns the still-null data instead of serializing again, because the lock
            // alone would let the same thread back in.
            if (data == null && !computingData)
            {
                computingData = true;
                lock (tmpStreamLock)
                {

                    // Writes from the start, then cuts the length to what was written, so bytes
                    // left by a longer earlier mesh are not copied.
                    tmpStream.Position = 0;
                    var bWriter = new BinaryWriter(tmpStream);
                    Serializer.Write(this, bWriter);
                    tmpStream.SetLength(tmpStream.Position);
                    // Drops the first four bytes, the same amount SetData reads as Id before
                    // copying; for a 104-byte serialization, data becomes the last 100 bytes.
                    var header = 4;
                    data = CreateBufferFromStream(tmpStream, header, (int)tmpStream.Length - header);
                }
                computingData = false;
            }
            return data;
        }
    }

    /// <summary>
    /// Accepts either an in-memory stream, which is split into Id and payload, or any other stream,
    /// which is kept as the data object itself and leaves Id unchanged. Null or zero-length input
    /// gives an empty byte array.
    /// </summary>
    public void SetData(Stream stream)
    {
        if (stream == null || stream.Length == 0)        
            data = new byte[0]; 
        else
        {
            if (stream is MemoryStream || stream is ChunkedMemoryStream)
            {
                var reader = new BinaryReader(stream);
                // Id is read from the stream's current position, while the payload copy always
                // starts at offset 4, so the stream is expected to sit at its start.
                Id = reader.ReadInt32();
                var header = 4;
                data = CreateBufferFromStream(stream, header, (int)stream.Length - header);
            }
            else
                data = stream;
        }
    }

    private bool computingData;
}

/// <summary>
/// All seven lists start empty and are independent; nothing here checks that the per-vertex lists
/// have matching lengths.
/// </summary>
public class Lod
{
    public float Distance { get; set;}

    public IList<Vector3> Vertices { get; set; }

    public IList<Vector3> Colors { get; set; }

    public IList<Vector2> Uvs { get; set; }

    public IList<Vector2> Uv2s { get; set; }

    public IList<Vector3> Normals { get; set; }

    public IList<Vector4> Tangents { get; set; }

    public IList<Surface> Surfaces { get; set; }

    public Lod()
    {
        Vertices = new List<Vector3>();
        Uvs = new List<Vector2>();
        Uv2s = new List<Vector2>();
        Colors = new List<Vector3>();
        Normals = new List<Vector3>();
        Tangents = new List<Vector4>();
        Surfaces = new List<Surface>();
    }
}
}
namespace ralveto.scene
{

using System;
using System.Collections.Generic;

public class Surface
{
    public IList<Int32> Indices { get; set; }

    [SceneId]
    public Material Material { get; set; }

    public float Square { get; set; }

    public float Volume { get; set; }

    public Surface()
    {
        Indices = new List<Int32>();
    }
}
}
namespace ralveto.scene
{

using System;
using System.Collections.Generic;

public class Scene
{
    [Hidden]
    public Header Header { get; private set; }

    public IList<Object> Objects { get; private set; }

    public IList<Mesh> Meshes { get; private set; }

    public IList<Material> Materials { get; private set; }

    public IList<Texture> Textures { get; private set; }

    public IList<Light> Lights { get; private set; }

    public Environment Environment { get; set; }

    public IList<LightMapTexture> LightMaps { get; private set; }


    /// <summary>
    /// Every collection, the environment and the header exist from construction, so callers can add
    /// to them without null checks; the collection setters are private.
    /// </summary>
    public Scene()
    {
        Objects = new List<Object>();
        Meshes = new List<Mesh>();
        Materials = new List<Material>();
        Textures = new List<Texture>();
        Lights= new List<Light>();
        Environment = new Environment();
        LightMaps = new List<LightMapTexture>();
        Header = new Header();
    }

    /// <summary>
    /// Linear search that returns the first material whose elementId equals elemId, or null; a null
    /// elemId matches materials whose elementId is null.
    /// </summary>
    public Material getMaterial(string elemId)
    {
        foreach (var mat in Materials)
            if (mat.elementId == elemId)
                return mat;
        return null;
    }

    /// <summary>
    /// Looks textures up by FileName, not by Id, returning the first match or null.
    /// </summary>
    public Texture getTexture(string elemId)
    {
        foreach (var tex in Textures)
            if (tex.FileName == elemId)
                return tex;
        return null;
    }

    public Mesh getMesh(int id)
    {
        // An id of 0 returns null without searching, so a mesh whose revitId is 0 is not found;
        // new meshes start at -1.
        if (id == 0)
            return null;

        foreach (var mesh in Meshes)
            if (mesh.revitId == id)
                return mesh;
        return null;
    }
}

}
namespace norrodex.scene
{

using System;
using System.Collections.Generic;

public class Object
{
    public ralveto.scene.LightMap[] lightMaps;

    [ralveto.scene.Hidden]
    public Int32 Id;

    public Guid guid;

    /// <summary>
    /// Specifies the mesh this object uses.
    /// </summary>
    [ralveto.scene.SceneId]
    public ralveto.scene.Mesh Mesh { get; set; }

    [ralveto.scene.Hidden]
    public object family;

    public ralveto.scene.Object.Type ObjectType = ralveto.scene.Object.Type.ANOTHER;

    public IDictionary<string, string> Descriptor2 = new System.Collections.Generic.Dictionary<string, string>();

    public ralveto.Matrix3x3 Rotation { get; set; }

    public ralveto.Vector3 Position { get; set; }

    public ralveto.Vector3 Scale { get; set; }

    public ralveto.Vector3[] ambientCube = new ralveto.Vector3[]{ralveto.Vector3.zero, ralveto.Vector3.zero, ralveto.Vector3.zero,ralveto.Vector3.zero, ralveto.Vector3.zero, ralveto.Vector3.zero};
}
}
namespace norrodex.scene
{

using System.Text;
using System.Collections.Generic;

public class ObjFamily
{
    public int mesh_id;

    public ralveto.scene.Mesh mesh;

    public ralveto.scene.Object.Type ObjectType;

    public IDictionary<string, string> Descriptor;

    public Guid Id { get; private set;}

    /// <summary>
    /// Derives a Guid from the mesh Id, the object type and the descriptor, so families with equal
    /// content get equal Ids. The first hash covers the mesh Id followed by the type name, for
    /// example "7WALLS" for mesh 7 of type WALLS, or just "WALLS" without a mesh.
    /// </summary>
    public Guid CreateGuid()
    {
        StringBuilder sb = new StringBuilder();
        if (mesh != null)
            sb.Append(mesh.Id);
        sb.Append(ObjectType);

        ulong h1 = vim.Hash.Long(sb.ToString());
        ulong h2 = (ulong)0;
        // Descriptor must be set. Each entry is hashed as its "[key, value]" text and the hashes
        // are summed, so dictionary order does not matter; the Id and UniqueId keys are left out,
        // so families differing only there share a Guid. In the default unchecked context the sum
        // wraps on overflow.
        foreach (var keyvalue in Descriptor)
        {
            if (keyvalue.Key == "Id" || keyvalue.Key == "UniqueId")
                continue;
            h2 += vim.Hash.Long(keyvalue.ToString());
        }

        // Each hash is laid out low byte first: h1 fills bytes 0 to 7 and h2 fills bytes 8 to 15.
        var buff = new byte[16];
        for (var i = 0; i < 8; i++)
        {
            buff[i] = (byte)h1;
            h1 >>= 8;
        }
        for (var i = 8; i < 16; i++)
        {
            buff[i] = (byte)h2;
            h2 >>= 8;
        }

        Id = new Guid(buff);
        return Id;
    }

}
}
namespace norrodex.scene
{

using ralveto;
using ralveto.scene;
using System;
using System.Collections.Generic;
using System.Text;

public class LightFamily {

	public ralveto.scene.Mesh mesh;
    
    public Guid Id { get; private set;}

	public Vector3 Direction;

	public Vector3 Position;

	public Byte isOn;

	public Color Color;

	public Light.Type LightType = Light.Type.POINT;

	public float Intensity = 1.0f;

	public float Range  = 1.0f;

	public float SpotAngle;

	public float Tilt;

	public IDictionary<string, string> Descriptor = new Dictionary<string, string>();
	
	public Matrix3x3 rotation = new Matrix3x3();

    /// <summary>
    /// Scales a channel in the range 0 to 1 to a byte, rounding halves up: 0.5 gives 127.5 + 0.5 =
    /// 128, and 1.0 gives 255.
    /// </summary>
    private static byte getByte(float x)
    {
        return (byte)(x*255+0.5f);
    }

    /// <summary>
    /// Builds one text from the rounded color bytes, the integer parts of intensity, type, range
    /// and spot angle, the nine rotation entries and the position, then hashes it; Direction, isOn
    /// and Tilt are not included. Because of truncation, intensities 1.2 and 1.9 both append 1.
    /// </summary>
    public Guid CreateGuid()
    {
        var sb = new StringBuilder();
        sb.Append(getByte(Color.r));
        sb.Append(getByte(Color.g));
        sb.Append(getByte(Color.b));
        sb.Append(getByte(Color.a));

        sb.Append((int)Intensity);
        sb.Append((int)LightType);
        sb.Append((int)Range);
        sb.Append((int)SpotAngle);

        sb.Append(rotation._11);
        sb.Append(rotation._12);
        sb.Append(rotation._13);
        sb.Append(rotation._21);
        sb.Append(rotation._22);
        sb.Append(rotation._23);
        sb.Append(rotation._31);
        sb.Append(rotation._32);
        sb.Append(rotation._33);
     
        sb.Append(Position.x);
        sb.Append(Position.y);
        sb.Append(Position.z);

        
        ulong h1 = vim.Hash.Long(sb.ToString());
        
        string strName;
        // A Name entry, when present, adds its own hash to h1; no other descriptor entry counts.
        if (Descriptor.TryGetValue("Name", out strName))
            h1 += vim.Hash.Long(strName);
        
        var buff = new byte[16];

        // h1 fills bytes 8 to 15 low byte first. Bytes 0 to 3 take the low four bytes of the mesh
        // Id, or 0 without a mesh, and bytes 4 to 7 stay zero.
        for (var i = 8; i < 16; i++)
        {
            buff[i] = (byte)h1;
            h1 >>= 8;
        }

        ulong h2 = (ulong)(mesh != null ? mesh.Id : 0);
        for (var i = 0; i < 4; i++)
        {
            buff[i] = (byte)h2;
            h2 >>= 8;
        }

        Id = new Guid(buff);
        return Id;
    }
	
}
}
namespace norrodex.scene
{

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
public class Level
{
	public Guid  Id;
	public string Name;
	
	public double elevation;
	public double projectElevation;
}

}
