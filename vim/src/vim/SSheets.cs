/*
 * Holds a tree of sheet nodes and reads and writes it in protocol buffer wire format. Each node
 * carries its own sheets, child nodes, a name, a modification time and a list of sheet documents.
 * The Deserialize overloads all lead into three loops that differ only in how they stop: at end of
 * stream, after a varint length prefix, or after a length the caller gives. Child nodes recurse
 * through DeserializeLengthDelimited. After loading, PrepareSheetDocs links sheets to documents by
 * id, and GetComponentByPath walks or grows the tree along a backslash path.
 */
namespace vim
{
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

public class SSheets
{
	/// <summary>
	/// Serialize does not write these three fields and the Deserialize loops do not read them, so
	/// they do not survive a round trip.
	/// </summary>
	public bool synced;
	public bool forceUpdate;
	public string index = string.Empty;

	public List<SSheet> sheets { get; set; }
	public List<SSheets> nodes { get; set; }


	public String nodeName { get; set; }
	/// <summary>
	/// Stored on the wire as DateTime ticks in field 4.
	/// </summary>
	public System.DateTime dateModifiedUTC { get; set; }
	public List<SheetDocument> documents { get; set; }
	/// <summary>
	/// Used to create an empty
	/// </summary>
	public SSheets() {
	}

	/// <summary>
	/// Creates empty sheet and node lists but leaves documents null; the Deserialize methods create
	/// any list that is still null.
	/// </summary>
	public SSheets(String name)
	{
		nodeName = name;
		nodes = new List<SSheets>();
		sheets = new List<SSheet>();
	}

	/// <summary>
	/// Reads until ReadByte reports end of stream, so the stream must hold exactly one message and
	/// nothing after it.
	/// </summary>
	public static SSheets Deserialize(Stream stream)
	{
		SSheets instance = new SSheets();
		Deserialize(stream, instance);
		return instance;
	}

	public static SSheets DeserializeLengthDelimited(Stream stream)
	{
		SSheets instance = new SSheets();
		DeserializeLengthDelimited(stream, instance);
		return instance;
	}

	public static SSheets DeserializeLength(Stream stream, int length)
	{
		SSheets instance = new SSheets();
		DeserializeLength(stream, length, instance);
		return instance;
	}

	public static SSheets Deserialize(byte[] buffer)
	{
		SSheets instance = new SSheets();
		using (var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	public static SSheets Deserialize(byte[] buffer, SSheets instance)
	{
		using (var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	/// <summary>
	/// Lists that are null are created first so fields can be appended. When an existing instance
	/// is passed in, items it already holds are kept and new ones are appended after them, while
	/// nodeName and dateModifiedUTC are overwritten, so the last value read wins.
	/// </summary>
	public static SSheets Deserialize(Stream stream, SSheets instance)
	{
		if(instance.sheets == null)
			instance.sheets = new List<SSheet>();
		if(instance.nodes == null)
			instance.nodes = new List<SSheets>();
		if(instance.documents == null)
			instance.documents = new List<SheetDocument>();
		while(true)
		{
			int keyByte = stream.ReadByte();
			if(keyByte == -1)
				break;

			// Each case is a whole one-byte protocol buffer key, computed as field number times 8
			// plus wire type. So 10 is field 1 with wire type 2 (length-delimited), 18 is field 2,
			// 26 is field 3 and 42 is field 5, while 32 is field 4 with wire type 0 (varint).
			switch (keyByte)
			{
				case 10:
					instance.sheets.Add(SSheet.DeserializeLengthDelimited(stream));
					continue;
				case 18:
					instance.nodes.Add(SSheets.DeserializeLengthDelimited(stream));
					continue;
				case 26:
					instance.nodeName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				case 32:
					// The varint is read back as raw ticks, giving a DateTime with unspecified
					// Kind, which mirrors how Serialize writes Ticks.
					instance.dateModifiedUTC = new DateTime( (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream) );
					continue;
				
				case 42:
					instance.documents.Add(SheetDocument.DeserializeLengthDelimited(stream));
					continue;
				
			}

			// Any other key is decoded starting from this first byte and its value is skipped, so
			// unknown fields are tolerated; field number 0 is never valid in the format.
			var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
			if (key.Field == 0)
				throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		}
		return instance;	
	}

	public static SSheets DeserializeLengthDelimited(Stream stream, SSheets instance)
	{
		if(instance.sheets == null)
			instance.sheets = new List<SSheet>();
		if(instance.nodes == null)
			instance.nodes = new List<SSheets>();
		if(instance.documents == null)
			instance.documents = new List<SheetDocument>();
		// The length is read first and limit is taken after the prefix. For example, a one-byte
		// prefix at position 0 holding 7 leaves Position at 1, so limit is 8. The stream must
		// support Position.
		long length = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
		long limit = stream.Position + length;
		while(true)
		{
			// Landing exactly on the limit ends the message; a position past it means a nested
			// field ran beyond the declared length.
			if (stream.Position >= limit)
			{
				if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			int keyByte = stream.ReadByte();
			// Unlike the unbounded loop, reaching end of stream before the limit is an error here.
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();

			switch (keyByte)
			{
				case 10:
					instance.sheets.Add(SSheet.DeserializeLengthDelimited(stream));
					continue;
				case 18:
					instance.nodes.Add(SSheets.DeserializeLengthDelimited(stream));
					continue;
				case 26:
					instance.nodeName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				case 32:
					instance.dateModifiedUTC = new DateTime( (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream) );
					continue;
				
				case 42:
					instance.documents.Add(SheetDocument.DeserializeLengthDelimited(stream));
					continue;
				
			}

			var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
			if (key.Field == 0)
				throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		}
		return instance;	
	}

	public static SSheets DeserializeLength(Stream stream, int length, SSheets instance)
	{
		if(instance.sheets == null)
			instance.sheets = new List<SSheet>();
		if(instance.nodes == null)
			instance.nodes = new List<SSheets>();
		if(instance.documents == null)
			instance.documents = new List<SheetDocument>();
		// Same bounded loop as DeserializeLengthDelimited, but the caller supplies the length and
		// no prefix is read.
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
					instance.sheets.Add(SSheet.DeserializeLengthDelimited(stream));
					continue;
				case 18:
					instance.nodes.Add(SSheets.DeserializeLengthDelimited(stream));
					continue;
				case 26:
					instance.nodeName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				case 32:
					instance.dateModifiedUTC = new DateTime( (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream) );
					continue;
				
				case 42:
					instance.documents.Add(SheetDocument.DeserializeLengthDelimited(stream));
					continue;
				
			}

			var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
			if (key.Field == 0)
				throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		}
		return instance;	
	}

	/// <summary>
	/// Fields are written in field-number order. Null lists write nothing, and nodeName is left out
	/// when null, but the date is always written, so a default DateTime goes out as 0.
	/// </summary>
	public static void Serialize(Stream stream, SSheets instance)
	{
		if(instance.sheets != null)
		{
			foreach(var i in instance.sheets)
			{
				stream.WriteByte(10);
				// Each child is first serialized into a scratch MemoryStream to learn its size.
				// Then the length prefix and the first Length bytes of GetBuffer are copied; the
				// count matters because the buffer can be longer than the data.
				using (var ms = new MemoryStream())
				{
					SSheet.Serialize(ms, i);
					uint life_for_extensibility = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, life_for_extensibility);
					stream.Write(ms.GetBuffer(), 0, (int)life_for_extensibility);
				}
			}
		}

		if(instance.nodes != null)
		{
			foreach(var i in instance.nodes)
			{
				stream.WriteByte(18);
				using (var ms = new MemoryStream())
				{
					// Child nodes are written recursively, matching the recursive
					// DeserializeLengthDelimited call for key 18.
					SSheets.Serialize(ms, i);
					uint life_for_extensibility = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, life_for_extensibility);
					stream.Write(ms.GetBuffer(), 0, (int)life_for_extensibility);
				}
			}
		}

		if (instance.nodeName != null)
		{
			stream.WriteByte(26);

			// Wire type 2 needs a length prefix before the UTF-8 bytes, which is what ReadString
			// reads back.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.nodeName));
		}

		stream.WriteByte(32);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.dateModifiedUTC.Ticks );
		
		if(instance.documents != null)
		{
			foreach(var doc in instance.documents)
			{
				stream.WriteByte(42);
				using (var ms = new MemoryStream())
				{
					SheetDocument.Serialize(ms, doc);
					uint life_for_extensibility = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, life_for_extensibility);
					stream.Write(ms.GetBuffer(), 0, (int)life_for_extensibility);
				}
			}
		}
	}

	public static byte[] SerializeToBytes(SSheets instance)
	{
		using (var ms = new MemoryStream())
		{
			SSheets.Serialize(ms, instance);
			return ms.ToArray();
		}
	}
	
	/// <summary>
	/// For each sheet with a non-empty owningSourceId, sets its document to the first document
	/// whose id is equal. Sheets with no match keep whatever document they had. Only this node's
	/// own sheets are handled, not those of child nodes.
	/// </summary>
	public void PrepareSheetDocs()
	{
		foreach(SSheet sheet in sheets)
		{
			if( string.IsNullOrEmpty(sheet.owningSourceId))
				continue;
			foreach(SheetDocument document in documents)
			{
				if(document.id == sheet.owningSourceId)
				{
					sheet.document = document;
					break;
				}
			}
		}
	}

	/// <summary>
	/// Returns the port's crop box transform composed with the owning document's transform through
	/// RelToAbs when a document id matches. With no owningSourceId, with a null documents list, or
	/// with no match, it returns the crop box transform alone.
	/// </summary>
	public Transform_d GetSheetViewportTransform(SSheet sheet, SViewPort port)
	{
		if(string.IsNullOrEmpty(sheet.owningSourceId) || documents == null)
			return port.cropBox.transform;
		
		foreach(SheetDocument document in documents)
		{
			if(document.id == sheet.owningSourceId)
			{
				return Transform_d.RelToAbs(document.transform, port.cropBox.transform);
			}	
		}			
		return port.cropBox.transform;
	}

	/// <summary>
	/// Read-only aliases of nodes, nodeName and sheets.
	/// </summary>
	public List<SSheets> m_components
	{
		get {return nodes;}
	}
	
	public string m_name
	{
		get {return nodeName;}
	}
	
	public List<SSheet> m_sheets
	{
		get {return sheets;}
	}

	/// <summary>
	/// Produces the total sheets count of this node and all its child nodes
	/// </summary>
	/// <returns></returns>
	public int GetSheetsCount()
	{
		return GetSheetsCountinNode(this);
	}

	/// <summary>
	/// Sums sheets depth-first. For example, a node with 2 sheets, one child with 3 and a
	/// grandchild with 1 gives 6.
	/// </summary>
	private int GetSheetsCountinNode( SSheets component )
	{
		int count = 0;
		foreach (SSheets childComponent in component.m_components)
		{
			count += GetSheetsCountinNode(childComponent);
		}

		return count + component.sheets.Count;
	}	

	/// <summary>
	/// Finds and returns the requested node, creating the missing nodes along the provided path
	/// </summary>
	/// <param name="category">Node path like: Components\Chair</param>
	/// <returns></returns>
	public SSheets GetComponentByPath( string category )
	{
		// Splits on backslash only, and matching is case-sensitive against the first child with
		// that exact name. For "Components\Chair" it finds or adds "Components" under this node,
		// then "Chair" under that one, and returns the "Chair" node. An empty category yields one
		// empty segment, so a child with an empty name is found or created.
		string[] strArr = category.Split(new char[] {'\\'});
		SSheets parent = this;
		foreach (string strdepth in strArr)
		{
			SSheets nextNode = null;
			foreach (SSheets stree in parent.m_components )
			{
				if( stree.nodeName == strdepth )
				{
					nextNode = stree;
					parent   = stree;
					break;
				}
			}
			
			// New nodes come from the named constructor, so they start with empty sheet and node
			// lists.
			if( nextNode == null ){
				SSheets nNode = new SSheets(strdepth);
				
				parent.m_components.Add(nNode);
				parent = nNode;
			}
            
		}
		
		return parent;
	}
}
}
