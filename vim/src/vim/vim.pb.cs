/*
 * Reads and writes two message types, SceneDescContent and ProjectDef, in the protocol buffers
 * wire format, using the SilentOrbit ProtocolParser helpers for keys, varints, strings and
 * skipping. Each type has three read modes: read to end of stream, read a varint length prefix and
 * then that many bytes, or read a length the caller gives. Every read can fill a fresh instance or
 * merge into an existing one. ProjectDef nests SceneDescContent twice and reuses its
 * length-delimited reader, and SceneDescContent nests a project location read through
 * SProjectLocationSerializer. Serialize writes each nested message into a temporary MemoryStream
 * first, so its byte length is known before the length prefix is written.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

 
namespace vim
{
	/// <summary>
	/// Message with one optional nested field, number 1. A null project_location is not written at
	/// all, so an empty instance serializes to zero bytes.
	/// </summary>
	public class SceneDescContent
	{
	    
		
		public SProjectLocation project_location {get;set;}
		
		/// <summary>
		/// Treats the whole rest of the stream as one message, so it fits only a top-level message
		/// with nothing after it.
		/// </summary>
		public static SceneDescContent Deserialize(Stream stream)
		{
			var instance = new SceneDescContent();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SceneDescContent DeserializeLengthDelimited(Stream stream)
		{
			SceneDescContent instance = new SceneDescContent();
			SceneDescContent.DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static SceneDescContent DeserializeLength(Stream stream, int length)
		{
			vim.SceneDescContent instance = new SceneDescContent();
			SceneDescContent.DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Wraps the buffer in a MemoryStream and reads it to the end; an empty buffer yields an
		/// instance whose project_location is null.
		/// </summary>
		public static SceneDescContent Deserialize(byte[] buffer)
		{
			var instance = new SceneDescContent();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

        /// <summary>
        /// Merges the buffer into the given instance rather than replacing it, and returns that
        /// same instance.
        /// </summary>
        public static SceneDescContent Deserialize(byte[] buffer, SceneDescContent instance)
		{
			using(var ms = new MemoryStream(buffer))
				SceneDescContent.Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Loops one key at a time until ReadByte returns -1. A single key byte covers field
		/// numbers 1 to 15; other keys fall to the default branch.
		/// </summary>
		public static SceneDescContent Deserialize(Stream stream, SceneDescContent instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch(keyByte)
				{
					// Key 10 is (1 << 3) | 2: field 1 with the length-delimited wire type. If the
					// field already holds an object, the new data is merged into it rather than
					// replacing it.
					case 10:
						if(instance.project_location == null)
							instance.project_location = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
						else
							SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.project_location);
						continue;

				    default:
    				{
    				    // ReadKey takes the byte already consumed and reads any further varint key
    				    // bytes. SkipKey then steps over the value by wire type, so unknown or
    				    // later fields are skipped rather than rejected.
    				    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
    				    // Field number 0 is never valid in the format, so it signals a corrupt or
    				    // misaligned stream.
    				    if (key.Field == 0)
    				        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
    				    ProtocolParser.SkipKey(stream, key);
    				    continue;
    				}
				    	
				}
			}
			
			return instance;
		}
		
		/// <summary>
		/// Needs a stream with a usable Position, since the end of the message is measured against
		/// it.
		/// </summary>
		public static SceneDescContent DeserializeLengthDelimited(Stream stream, SceneDescContent instance)
		{
			// Turns the length prefix into an absolute end offset: a prefix of 5 read when
			// Position becomes 11 gives a limit of 16.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				
				switch(keyByte)
				{
				    // Inside a declared length, end of stream means the data was cut short, unlike
				    // the top-level reader, which stops cleanly there.
				    case -1:
				        throw new System.IO.EndOfStreamException();
					case 10:
						if(instance.project_location == null)
							instance.project_location = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
						else
							SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.project_location);
						continue;

				    default:
    				{
    				    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
    				    if (key.Field == 0)
    				        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
    				    ProtocolParser.SkipKey(stream, key);
    				    continue;
    				}
				    	
				}
			}
			// A nested field that reads beyond the declared end leaves Position past limit; this
			// check turns that into an error instead of silently going on.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Same as the length-delimited reader, but the caller supplies the byte count instead of
		/// reading a prefix from the stream.
		/// </summary>
		public static SceneDescContent DeserializeLength(Stream stream, int length, SceneDescContent instance)
		{
			var limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				
				switch(keyByte)
				{
				    case -1:
				        throw new System.IO.EndOfStreamException();
					case 10:
						if(instance.project_location == null)
							instance.project_location = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
						else
							SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.project_location);
						continue;

				    default:
    				{
    				    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
    				    if (key.Field == 0)
    				        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
    				    ProtocolParser.SkipKey(stream, key);
    				    continue;
    				}
				    	
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// The nested message is written as key 0x0A, the varint byte length, then the bytes.
		/// </summary>
		public static void Serialize(Stream stream, SceneDescContent instance)
		{
			if(instance.project_location != null)
			{
				stream.WriteByte(0xa);
				using (var ms = new MemoryStream())
				{
					SProjectLocationSerializer.Serialize(ms, instance.project_location);
					uint packedMessageSize = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, packedMessageSize);
					// GetBuffer returns the MemoryStream's internal array, which can be longer
					// than its content, so only packedMessageSize bytes are copied.
					stream.Write(ms.GetBuffer(), 0, (int)packedMessageSize);
				}
			}
		}

		/// <summary>
		/// ToArray copies exactly the written bytes, unlike GetBuffer.
		/// </summary>
		public static byte[] SerializeToBytes(SceneDescContent instance)
		{
			using(var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}


	/// <summary>
	/// Message with eight fields: repeated scenes (1), strings project_path (2), project_root_path
	/// (4) and viewer_scene_def_name (5), nested prms (3), two SceneDescContent fields (6 and 7),
	/// and the bool checkout (8).
	/// </summary>
	public class ProjectDef
	{
	    
		
		public List<CadVimedScene> scenes {get; set;}
		
		public string project_path {get;set;}
		
		public ProjectParams prms {get;set;}
		
		public string project_root_path {get;set;}
		
		public string viewer_scene_def_name {get;set;}
		
		public SceneDescContent scene_desc {get;set;}
		
		public SceneDescContent scene_desc_import {get;set;}
		
		public bool checkout {get;set;}
		
		public static ProjectDef Deserialize(Stream stream)
		{
			var instance = new ProjectDef();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static ProjectDef DeserializeLengthDelimited(Stream stream)
		{
			ProjectDef instance = new ProjectDef();
			ProjectDef.DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static ProjectDef DeserializeLength(Stream stream, int length)
		{
			vim.ProjectDef instance = new ProjectDef();
			ProjectDef.DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ProjectDef Deserialize(byte[] buffer)
		{
			var instance = new ProjectDef();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

        public static ProjectDef Deserialize(byte[] buffer, ProjectDef instance)
		{
			using(var ms = new MemoryStream(buffer))
				ProjectDef.Deserialize(ms, instance);
			return instance;
		}
		
		public static ProjectDef Deserialize(Stream stream, ProjectDef instance)
		{
			// Reuses a list that is already present, so reading into an existing instance appends
			// to its scenes instead of replacing them.
			instance.scenes = instance.scenes ?? new List<CadVimedScene>();
			
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch(keyByte)
				{
					// Each key 10 carries one scene, so a message with three such entries adds
					// three list items, in stream order.
					case 10:
						instance.scenes.Add(CadVimedScene.DeserializeLengthDelimited(stream));
						continue;
					// Keys 18, 34 and 42 are fields 2, 4 and 5 with the length-delimited wire
					// type; a repeated string field overwrites the earlier value.
					case 18:
						instance.project_path = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if(instance.prms == null)
							instance.prms = ProjectParams.DeserializeLengthDelimited(stream);
						else
							ProjectParams.DeserializeLengthDelimited(stream, instance.prms);
						continue;
					case 34:
						instance.project_root_path = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.viewer_scene_def_name = ProtocolParser.ReadString(stream);
						continue;
					// Key 50 is (6 << 3) | 2 and key 58 is (7 << 3) | 2; both reuse
					// SceneDescContent's length-delimited reader, which checks its own limit.
					case 50:
						if(instance.scene_desc == null)
							instance.scene_desc = SceneDescContent.DeserializeLengthDelimited(stream);
						else
							SceneDescContent.DeserializeLengthDelimited(stream, instance.scene_desc);
						continue;
					case 58:
						if(instance.scene_desc_import == null)
							instance.scene_desc_import = SceneDescContent.DeserializeLengthDelimited(stream);
						else
							SceneDescContent.DeserializeLengthDelimited(stream, instance.scene_desc_import);
						continue;
					// Key 64 is (8 << 3) | 0: field 8 with the varint wire type, read as a bool.
					case 64:
						instance.checkout = ProtocolParser.ReadBool(stream);
						continue;

				    default:
    				{
    				    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
    				    if (key.Field == 0)
    				        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
    				    ProtocolParser.SkipKey(stream, key);
    				    continue;
    				}
				    	
				}
			}
			
			return instance;
		}
		
		/// <summary>
		/// Same field handling as the stream reader, bounded by the varint length prefix; Position
		/// must land exactly on the limit at the end.
		/// </summary>
		public static ProjectDef DeserializeLengthDelimited(Stream stream, ProjectDef instance)
		{
			instance.scenes = instance.scenes ?? new List<CadVimedScene>();
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				
				switch(keyByte)
				{
				    case -1:
				        throw new System.IO.EndOfStreamException();
					case 10:
						instance.scenes.Add(CadVimedScene.DeserializeLengthDelimited(stream));
						continue;
					case 18:
						instance.project_path = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if(instance.prms == null)
							instance.prms = ProjectParams.DeserializeLengthDelimited(stream);
						else
							ProjectParams.DeserializeLengthDelimited(stream, instance.prms);
						continue;
					case 34:
						instance.project_root_path = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.viewer_scene_def_name = ProtocolParser.ReadString(stream);
						continue;
					case 50:
						if(instance.scene_desc == null)
							instance.scene_desc = SceneDescContent.DeserializeLengthDelimited(stream);
						else
							SceneDescContent.DeserializeLengthDelimited(stream, instance.scene_desc);
						continue;
					case 58:
						if(instance.scene_desc_import == null)
							instance.scene_desc_import = SceneDescContent.DeserializeLengthDelimited(stream);
						else
							SceneDescContent.DeserializeLengthDelimited(stream, instance.scene_desc_import);
						continue;
					case 64:
						instance.checkout = ProtocolParser.ReadBool(stream);
						continue;

				    default:
    				{
    				    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
    				    if (key.Field == 0)
    				        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
    				    ProtocolParser.SkipKey(stream, key);
    				    continue;
    				}
				    	
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Bounded by a caller-given length rather than a prefix; list reuse and merging work as in
		/// the other readers.
		/// </summary>
		public static ProjectDef DeserializeLength(Stream stream, int length, ProjectDef instance)
		{
			instance.scenes = instance.scenes ?? new List<CadVimedScene>();
			var limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				
				switch(keyByte)
				{
				    case -1:
				        throw new System.IO.EndOfStreamException();
					case 10:
						instance.scenes.Add(CadVimedScene.DeserializeLengthDelimited(stream));
						continue;
					case 18:
						instance.project_path = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if(instance.prms == null)
							instance.prms = ProjectParams.DeserializeLengthDelimited(stream);
						else
							ProjectParams.DeserializeLengthDelimited(stream, instance.prms);
						continue;
					case 34:
						instance.project_root_path = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.viewer_scene_def_name = ProtocolParser.ReadString(stream);
						continue;
					case 50:
						if(instance.scene_desc == null)
							instance.scene_desc = SceneDescContent.DeserializeLengthDelimited(stream);
						else
							SceneDescContent.DeserializeLengthDelimited(stream, instance.scene_desc);
						continue;
					case 58:
						if(instance.scene_desc_import == null)
							instance.scene_desc_import = SceneDescContent.DeserializeLengthDelimited(stream);
						else
							SceneDescContent.DeserializeLengthDelimited(stream, instance.scene_desc_import);
						continue;
					case 64:
						instance.checkout = ProtocolParser.ReadBool(stream);
						continue;

				    default:
    				{
    				    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
    				    if (key.Field == 0)
    				        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
    				    ProtocolParser.SkipKey(stream, key);
    				    continue;
    				}
				    	
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Fields are written in field-number order, and each null reference field is left out.
		/// </summary>
		public static void Serialize(Stream stream, ProjectDef instance)
		{
			if(instance.scenes != null)
			{
				foreach(var element in instance.scenes)
				{
					// One key and length-prefixed block is written per list element; an empty list
					// writes nothing.
					stream.WriteByte(0xa);
					using (var ms = new MemoryStream())
					{
						CadVimedScene.Serialize(ms, element);
						uint packedMessageSize = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, packedMessageSize);
						stream.Write(ms.GetBuffer(), 0, (int)packedMessageSize);
					}
				}
			}
			// Strings are written as UTF-8 through WriteBytes and read back by ReadString. An
			// empty string is still written, since only null is skipped.
			if(instance.project_path != null)
			{
				stream.WriteByte(0x12);
				ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.project_path));
			}
			if(instance.prms != null)
			{
				stream.WriteByte(0x1a);
				using (var ms = new MemoryStream())
				{
					ProjectParams.Serialize(ms, instance.prms);
					uint packedMessageSize = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, packedMessageSize);
					stream.Write(ms.GetBuffer(), 0, (int)packedMessageSize);
				}
			}
			if(instance.project_root_path != null)
			{
				stream.WriteByte(0x22);
				ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.project_root_path));
			}
			if(instance.viewer_scene_def_name != null)
			{
				stream.WriteByte(0x2a);
				ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.viewer_scene_def_name));
			}
			if(instance.scene_desc != null)
			{
				stream.WriteByte(0x32);
				using (var ms = new MemoryStream())
				{
					SceneDescContent.Serialize(ms, instance.scene_desc);
					uint packedMessageSize = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, packedMessageSize);
					stream.Write(ms.GetBuffer(), 0, (int)packedMessageSize);
				}
			}
			if(instance.scene_desc_import != null)
			{
				stream.WriteByte(0x3a);
				using (var ms = new MemoryStream())
				{
					SceneDescContent.Serialize(ms, instance.scene_desc_import);
					uint packedMessageSize = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, packedMessageSize);
					stream.Write(ms.GetBuffer(), 0, (int)packedMessageSize);
				}
			}
			// A bool has no null state, so checkout is always written, even when false; a default
			// ProjectDef still yields key 0x40 followed by the bool's value.
			stream.WriteByte(0x40);
			ProtocolParser.WriteBool(stream, instance.checkout);
		}

		/// <summary>
		/// Returns a fresh array holding exactly the serialized bytes.
		/// </summary>
		public static byte[] SerializeToBytes(ProjectDef instance)
		{
			using(var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}
