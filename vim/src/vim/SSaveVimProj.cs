/*
 * Reads and writes a project save request or reply as a protocol buffers message, along with the
 * progress report nested inside it. Each read entry point either creates a new instance or fills
 * one it is given. It then passes the stream to one of three loops that differ only in where they
 * stop: at end of stream, at a varint length prefix, or at a length the caller gives. Nested
 * messages are read by the other types' length-delimited readers. They are written through a
 * temporary MemoryStream so that their byte count can come before them. A reused instance keeps
 * any field the new bytes do not carry, except res and code, which every read resets first.
 */
using System;
using System.Text;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Holds no stream or buffer between calls; all state lives in the auto-properties, and the
	/// static methods read or write it.
	/// </summary>
	public class SSaveVimProj
	{
		/// <summary>
		/// Stored as a varint in field 5; reads cast the number straight to this enum, so a value
		/// outside the listed ones is kept as an unnamed enum value rather than rejected.
		/// </summary>
		public enum ResultCode
		{
			Ok = 0,
			IOError = 1,
			UnauthorizedAccess = 2,
			UnknownError = 3,
			DeserializeError = 4,
			Cancelled = 5,
			Skip = 6,
		}
		/// <summary>
		/// Carried in field 8 of the outer message and field 3 of SProgress; as with ResultCode,
		/// any number read is cast without a range check.
		/// </summary>
		public enum Code
		{
			Save = 0,
			ShowExportWindow = 1,
			CheckConvert = 2,
			SplitVimed = 3,
			DoImport = 4,
			DoConvert = 5,
			OpenProject = 6,
			Progress = 7,
			DoEdit = 8,
			AnswerRequest = 9,
		}
		/// <summary>
		/// Each member is a distinct bit, so members can be OR-ed together, for example Sheets |
		/// Convert gives 9; no code in this file reads or writes this enum, and out_flags is a
		/// plain int.
		/// </summary>
		public enum Flags
		{
			None = 0,
			Sheets = 1,
			RunLighter = 2,
			OverwriteScene = 4,
			Convert = 8,
			NoConvertViewer = 16,
			CheckFarScene = 32,
		}
		/// <summary>
		/// Field 1, written as UTF-8 bytes after a length prefix and left out when null; the other
		/// string properties follow the same rule with their own field numbers.
		/// </summary>
		public string projectPath { get; set; }
		public string origFilePath { get; set; }
		public SPlanesExport planesExp { get; set; }
		public SiteLocation siteLocation { get; set; }
		/// <summary>
		/// Field 5; unlike the strings, it is written on every Serialize even when it is Ok, and
		/// each read sets it to Ok before parsing, so an absent field leaves Ok.
		/// </summary>
		public SSaveVimProj.ResultCode res { get; set; }
		public string ErrorMessage { get; set; }
		public string workingFloder { get; set; }
		public SSaveVimProj.Code code { get; set; }
		/// <summary>
		/// Field 9, written as a varint of the value cast to ulong; a negative int becomes a
		/// ten-byte varint that the (int) cast on read turns back into the same value, e.g. -1 goes
		/// out as 0xFFFFFFFFFFFFFFFF and comes back as -1.
		/// </summary>
		public int out_flags { get; set; }
		public string sourceId { get; set; }
		public ProjectDef project_def { get; set; }
		public ExportArgs export_args { get; set; }
		/// <summary>
		/// Field 13, always written and read the same way as out_flags.
		/// </summary>
		public int res2 { get; set; }
		public string bucketName { get; set; }
		public SSaveVimProj.SProgress progress { get; set; }
		/// <summary>
		/// Field 16 is the only field whose key needs two bytes, so it is read through
		/// ProtocolParser.ReadKey rather than the single-byte switch.
		/// </summary>
		public CameraTransform camera { get; set; }

		public SSaveVimProj()
		{
		}
		
		/// <summary>
		/// Reads fields until the stream reports its end, so the stream must hold this one message
		/// and nothing after it.
		/// </summary>
		public static SSaveVimProj Deserialize(Stream stream)
		{
			SSaveVimProj instance = new SSaveVimProj();
			Deserialize(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Expects a varint byte count first and then exactly that many bytes of message, the same
		/// form Serialize uses for nested messages.
		/// </summary>
		public static SSaveVimProj DeserializeLengthDelimited(Stream stream)
		{
			SSaveVimProj instance = new SSaveVimProj();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Works like the length-delimited read, but the byte count comes from the caller rather
		/// than from the stream.
		/// </summary>
		public static SSaveVimProj DeserializeLength(Stream stream, int length)
		{
			SSaveVimProj instance = new SSaveVimProj();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static SSaveVimProj Deserialize(byte[] buffer)
		{
			SSaveVimProj instance = new SSaveVimProj();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Fills the given instance instead of a new one, so any of its fields missing from buffer
		/// keep their old values, apart from res and code; the same instance is returned.
		/// </summary>
		public static SSaveVimProj Deserialize(byte[] buffer, SSaveVimProj instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Each key byte is the field number shifted left three bits and OR-ed with the wire type;
		/// the first switch matches the one-byte keys this class writes, e.g. 26 is field 3 with
		/// wire type 2 (length-delimited) and 40 is field 5 with wire type 0 (varint).
		/// </summary>
		public static SSaveVimProj Deserialize(Stream stream, SSaveVimProj instance)
		{
			// Reset before parsing so that input lacking these two fields reads back as the
			// defaults and not as whatever the instance held before.
			instance.res = SSaveVimProj.ResultCode.Ok;
			instance.code = SSaveVimProj.Code.Save;
			while (true)
			{
				// ReadByte returns -1 only at end of stream, which here is the normal way out of
				// the loop.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					case 10:
						instance.projectPath = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.origFilePath = ProtocolParser.ReadString(stream);
						continue;
					// When a nested object already exists, the existing object is passed to its
					// reader to be filled in place; every nested property below is handled the
					// same way.
					case 26:
						if (instance.planesExp == null)
							instance.planesExp = SPlanesExport.DeserializeLengthDelimited(stream);
						else
							SPlanesExport.DeserializeLengthDelimited(stream, instance.planesExp);
						continue;
					case 34:
						if (instance.siteLocation == null)
							instance.siteLocation = SiteLocationSerializer.DeserializeLengthDelimited(stream);
						else
							SiteLocationSerializer.DeserializeLengthDelimited(stream, instance.siteLocation);
						continue;
					// The varint is read as 64 bits and cast unchecked, so a value beyond the int
					// range is truncated rather than refused.
					case 40:
						instance.res = (SSaveVimProj.ResultCode)ProtocolParser.ReadUInt64(stream);
						continue;
					case 50:
						instance.ErrorMessage = ProtocolParser.ReadString(stream);
						continue;
					case 58:
						instance.workingFloder = ProtocolParser.ReadString(stream);
						continue;
					case 64:
						instance.code = (SSaveVimProj.Code)ProtocolParser.ReadUInt64(stream);
						continue;
					case 72:
						instance.out_flags = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 82:
						instance.sourceId = ProtocolParser.ReadString(stream);
						continue;
					case 90:
						if (instance.project_def == null)
							instance.project_def = ProjectDef.DeserializeLengthDelimited(stream);
						else
							ProjectDef.DeserializeLengthDelimited(stream, instance.project_def);
						continue;
					case 98:
						if (instance.export_args == null)
							instance.export_args = ExportArgs.DeserializeLengthDelimited(stream);
						else
							ExportArgs.DeserializeLengthDelimited(stream, instance.export_args);
						continue;
					case 104:
						instance.res2 = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 114:
						instance.bucketName = ProtocolParser.ReadString(stream);
						continue;
					case 122:
						if (instance.progress == null)
							instance.progress = SSaveVimProj.SProgress.DeserializeLengthDelimited(stream);
						else
							SSaveVimProj.SProgress.DeserializeLengthDelimited(stream, instance.progress);
						continue;
				}
				
				// Reached for any key byte not in the first switch: a multi-byte key, an unknown
				// field, or a known field with another wire type; ReadKey decodes the full key
				// starting from the byte already read.
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					// Field 0 is never valid in protocol buffers, so a zero here means the reader
					// is out of step with the data.
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					// Only the length-delimited form of field 16 is read into camera.
					case 16:
						if (key.WireType != Wire.LengthDelimited)
							break;
						if (instance.camera == null)
							instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
						else
							CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					default:
						// Unknown fields are skipped according to their wire type, so fields this
						// class does not know do not stop the read; the loop then moves to the
						// next key.
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
	
		/// <summary>
		/// Reads the varint length first and stops when Position reaches the end it implies, so the
		/// stream must support Position.
		/// </summary>
		public static SSaveVimProj DeserializeLengthDelimited(Stream stream, SSaveVimProj instance)
		{
			instance.res = SSaveVimProj.ResultCode.Ok;
			instance.code = SSaveVimProj.Code.Save;
			long limit = ProtocolParser.ReadUInt32(stream);
			// The limit is absolute: if the prefix is 12 and Position is 5 after reading it,
			// parsing must end at Position 17.
			limit += stream.Position;
			while(true)
			{
				// Landing past the limit means a field ran across the message boundary, which
				// throws rather than reading on into the next message's bytes.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				// In a bounded message, reaching end of stream before the limit is an error,
				// whereas in the unbounded read it ends the loop.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.projectPath = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.origFilePath = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if (instance.planesExp == null)
							instance.planesExp = SPlanesExport.DeserializeLengthDelimited(stream);
						else
							SPlanesExport.DeserializeLengthDelimited(stream, instance.planesExp);
						continue;
					case 34:
						if (instance.siteLocation == null)
							instance.siteLocation = SiteLocationSerializer.DeserializeLengthDelimited(stream);
						else
							SiteLocationSerializer.DeserializeLengthDelimited(stream, instance.siteLocation);
						continue;
					case 40:
						instance.res = (SSaveVimProj.ResultCode)ProtocolParser.ReadUInt64(stream);
						continue;
					case 50:
						instance.ErrorMessage = ProtocolParser.ReadString(stream);
						continue;
					case 58:
						instance.workingFloder = ProtocolParser.ReadString(stream);
						continue;
					case 64:
						instance.code = (SSaveVimProj.Code)ProtocolParser.ReadUInt64(stream);
						continue;
					case 72:
						instance.out_flags = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 82:
						instance.sourceId = ProtocolParser.ReadString(stream);
						continue;
					case 90:
						if (instance.project_def == null)
							instance.project_def = ProjectDef.DeserializeLengthDelimited(stream);
						else
							ProjectDef.DeserializeLengthDelimited(stream, instance.project_def);
						continue;
					case 98:
						if (instance.export_args == null)
							instance.export_args = ExportArgs.DeserializeLengthDelimited(stream);
						else
							ExportArgs.DeserializeLengthDelimited(stream, instance.export_args);
						continue;
					case 104:
						instance.res2 = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 114:
						instance.bucketName = ProtocolParser.ReadString(stream);
						continue;
					case 122:
						if (instance.progress == null)
							instance.progress = SSaveVimProj.SProgress.DeserializeLengthDelimited(stream);
						else
							SSaveVimProj.SProgress.DeserializeLengthDelimited(stream, instance.progress);
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					case 16:
						if (key.WireType != Wire.LengthDelimited)
							break;
						if (instance.camera == null)
							instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
						else
							CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Runs the same loop as the length-delimited read, with the limit counted from the current
		/// Position plus the length argument.
		/// </summary>
		public static SSaveVimProj DeserializeLength(Stream stream, int length, SSaveVimProj instance)
		{
			instance.res = SSaveVimProj.ResultCode.Ok;
			instance.code = SSaveVimProj.Code.Save;
			// With a length of 0 the loop exits at once, so only the reset res and code are set.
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
						instance.projectPath = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.origFilePath = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if (instance.planesExp == null)
							instance.planesExp = SPlanesExport.DeserializeLengthDelimited(stream);
						else
							SPlanesExport.DeserializeLengthDelimited(stream, instance.planesExp);
						continue;
					case 34:
						if (instance.siteLocation == null)
							instance.siteLocation = SiteLocationSerializer.DeserializeLengthDelimited(stream);
						else
							SiteLocationSerializer.DeserializeLengthDelimited(stream, instance.siteLocation);
						continue;
					case 40:
						instance.res = (SSaveVimProj.ResultCode)ProtocolParser.ReadUInt64(stream);
						continue;
					case 50:
						instance.ErrorMessage = ProtocolParser.ReadString(stream);
						continue;
					case 58:
						instance.workingFloder = ProtocolParser.ReadString(stream);
						continue;
					case 64:
						instance.code = (SSaveVimProj.Code)ProtocolParser.ReadUInt64(stream);
						continue;
					case 72:
						instance.out_flags = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 82:
						instance.sourceId = ProtocolParser.ReadString(stream);
						continue;
					case 90:
						if (instance.project_def == null)
							instance.project_def = ProjectDef.DeserializeLengthDelimited(stream);
						else
							ProjectDef.DeserializeLengthDelimited(stream, instance.project_def);
						continue;
					case 98:
						if (instance.export_args == null)
							instance.export_args = ExportArgs.DeserializeLengthDelimited(stream);
						else
							ExportArgs.DeserializeLengthDelimited(stream, instance.export_args);
						continue;
					case 104:
						instance.res2 = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 114:
						instance.bucketName = ProtocolParser.ReadString(stream);
						continue;
					case 122:
						if (instance.progress == null)
							instance.progress = SSaveVimProj.SProgress.DeserializeLengthDelimited(stream);
						else
							SSaveVimProj.SProgress.DeserializeLengthDelimited(stream, instance.progress);
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					case 16:
						if (key.WireType != Wire.LengthDelimited)
							break;
						if (instance.camera == null)
							instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
						else
							CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Writes fields in ascending field-number order; null strings and null nested objects are
		/// left out, while res, code, out_flags and res2 are written every time, even when zero.
		/// </summary>
		public static void Serialize(Stream stream, SSaveVimProj instance)
		{
			if (instance.projectPath != null)
			{
				stream.WriteByte(10);
				var bytes = System.Text.Encoding.UTF8.GetBytes(instance.projectPath);
				ProtocolParser.WriteBytes(stream, bytes);
			}
			if (instance.origFilePath != null)
			{
				stream.WriteByte(18);
				var bytes = System.Text.Encoding.UTF8.GetBytes(instance.origFilePath);
				ProtocolParser.WriteBytes(stream, bytes);
			}
			// A nested message's size must come before its bytes, so it is first written to a
			// scratch MemoryStream and its length is taken from there.
			if (instance.planesExp != null)
			{
				stream.WriteByte(26);
				using (var ms = new MemoryStream())
				{
					SPlanesExport.Serialize(ms, instance.planesExp);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					// GetBuffer exposes the MemoryStream's internal array, which may be longer
					// than the data, so only the first length bytes are copied out.
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.siteLocation != null)
			{
				stream.WriteByte(34);
				using (var ms = new MemoryStream())
				{
					SiteLocationSerializer.Serialize(ms, instance.siteLocation);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.res);
			if (instance.ErrorMessage != null)
			{
				stream.WriteByte(50);
				var bytes = System.Text.Encoding.UTF8.GetBytes(instance.ErrorMessage);
				ProtocolParser.WriteBytes(stream, bytes);
			}
			if (instance.workingFloder != null)
			{
				stream.WriteByte(58);
				var bytes = System.Text.Encoding.UTF8.GetBytes(instance.workingFloder);
				ProtocolParser.WriteBytes(stream, bytes);
			}
			stream.WriteByte(64);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			stream.WriteByte(72);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.out_flags);
			if (instance.sourceId != null)
			{
				stream.WriteByte(82);
				var bytes = System.Text.Encoding.UTF8.GetBytes(instance.sourceId);
				ProtocolParser.WriteBytes(stream, bytes);
			}
			if (instance.project_def != null)
			{
				stream.WriteByte(90);
				using (var ms = new MemoryStream())
				{
					ProjectDef.Serialize(ms, instance.project_def);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.export_args != null)
			{
				stream.WriteByte(98);
				using (var ms = new MemoryStream())
				{
					ExportArgs.Serialize(ms, instance.export_args);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			stream.WriteByte(104);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.res2);
			if (instance.bucketName != null)
			{
				stream.WriteByte(114);
				var bytes = System.Text.Encoding.UTF8.GetBytes(instance.bucketName);
				ProtocolParser.WriteBytes(stream, bytes);
			}
			if (instance.progress != null)
			{
				stream.WriteByte(122);
				using (var ms = new MemoryStream())
				{
					SSaveVimProj.SProgress.Serialize(ms, instance.progress);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.camera != null)
			{
				// The key for field 16 with wire type 2 is 130, which as a varint takes two bytes,
				// 130 and then 1, so it is written as a pair rather than with WriteByte.
				stream.Write(new byte[2] { 130, 1 }, 0, 2);
				using (var ms = new MemoryStream())
				{
					CameraTransform.Serialize(ms, instance.camera);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
		}
		
		/// <summary>
		/// ToArray copies only up to the stream's length, so the returned array holds exactly the
		/// serialized bytes.
		/// </summary>
		public static byte[] SerializeToBytes(SSaveVimProj instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
		/// <summary>
		/// Nested progress message with a float value, an optional text and a Code; the outer
		/// message carries it as field 15.
		/// </summary>
		public class SProgress
		{
			/// <summary>
			/// Field 1 with wire type 5, stored as four raw bytes rather than as a varint.
			/// </summary>
			public float value { get; set; }
			public string message { get; set; }
			public SSaveVimProj.Code code { get; set; }

			public SProgress()
			{
			}
			
			/// <summary>
			/// Like the outer unbounded read, this ends only at end of stream; the outer message
			/// reads SProgress through the length-delimited form instead.
			/// </summary>
			public static SSaveVimProj.SProgress Deserialize(Stream stream)
			{
				SSaveVimProj.SProgress instance = new SSaveVimProj.SProgress();
				SSaveVimProj.SProgress.Deserialize(stream, instance);
				return instance;
			}
			
			public static SSaveVimProj.SProgress DeserializeLengthDelimited(Stream stream)
			{
				SSaveVimProj.SProgress instance = new SSaveVimProj.SProgress();
				SSaveVimProj.SProgress.DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			public static SSaveVimProj.SProgress DeserializeLength(Stream stream, int length)
			{
				SSaveVimProj.SProgress instance = new SSaveVimProj.SProgress();
				SSaveVimProj.SProgress.DeserializeLength(stream, length, instance);
				return instance;
			}
			
			public static SSaveVimProj.SProgress Deserialize(byte[] buffer)
			{
				SSaveVimProj.SProgress instance = new SSaveVimProj.SProgress();
				using (var ms = new MemoryStream(buffer))
					SSaveVimProj.SProgress.Deserialize(ms, instance);
				return instance;
			}
			
			public static SSaveVimProj.SProgress Deserialize(byte[] buffer, SSaveVimProj.SProgress instance)
			{
				using (var ms = new MemoryStream(buffer))
					SSaveVimProj.SProgress.Deserialize(ms, instance);
				return instance;
			}
			
			/// <summary>
			/// The BinaryReader wraps the stream only to decode the float, and it is never
			/// disposed; disposing it would also close the caller's stream.
			/// </summary>
			public static SSaveVimProj.SProgress Deserialize(Stream stream, SSaveVimProj.SProgress instance)
			{
				BinaryReader br = new BinaryReader(stream);
				// Only code is reset, so when an instance is reused, value and message keep their
				// old values if the bytes do not carry them.
				instance.code = SSaveVimProj.Code.Save;
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					
					switch (keyByte)
					{
						// Key 13 is field 1 with wire type 5; ReadSingle takes the next four bytes
						// as a little-endian float, which matches what BinaryWriter writes in
						// Serialize.
						case 13:
							instance.value = br.ReadSingle();
							continue;
						case 18:
							instance.message = ProtocolParser.ReadString(stream);
							continue;
						case 24:
							instance.code = (SSaveVimProj.Code)ProtocolParser.ReadUInt64(stream);
							continue;
					}
					
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0:
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					// Every other field, including a known field number with a different wire
					// type, is skipped rather than stored.
					ProtocolParser.SkipKey(stream, key);
				}
				return instance;
			}
		
			public static SSaveVimProj.SProgress DeserializeLengthDelimited(Stream stream, SSaveVimProj.SProgress instance)
			{
				BinaryReader br = new BinaryReader(stream);
				instance.code = SSaveVimProj.Code.Save;
				// Follows the same bounded pattern as the outer class: the varint prefix plus the
				// Position after reading it gives the absolute end.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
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
						case 13:
							instance.value = br.ReadSingle();
							continue;
						case 18:
							instance.message = ProtocolParser.ReadString(stream);
							continue;
						case 24:
							instance.code = (SSaveVimProj.Code)ProtocolParser.ReadUInt64(stream);
							continue;
					}
					
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0:
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
				}
				return instance;
			}
			
			/// <summary>
			/// Bounded by the caller's length rather than a prefix; a length that ends partway
			/// through a field makes the limit check throw.
			/// </summary>
			public static SSaveVimProj.SProgress DeserializeLength(Stream stream, int length, SSaveVimProj.SProgress instance)
			{
				BinaryReader br = new BinaryReader(stream);
				instance.code = SSaveVimProj.Code.Save;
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
						case 13:
							instance.value = br.ReadSingle();
							continue;
						case 18:
							instance.message = ProtocolParser.ReadString(stream);
							continue;
						case 24:
							instance.code = (SSaveVimProj.Code)ProtocolParser.ReadUInt64(stream);
							continue;
					}
					
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0:
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
				}
				return instance;
			}
			
			/// <summary>
			/// value and code are always written and message only when it is not null; the
			/// BinaryWriter is not disposed, so the stream stays open.
			/// </summary>
			public static void Serialize(Stream stream, SSaveVimProj.SProgress instance)
			{
				BinaryWriter bw = new BinaryWriter(stream);
				stream.WriteByte(13);
				bw.Write(instance.value);
				if (instance.message != null)
				{
					stream.WriteByte(18);
					var bytes = System.Text.Encoding.UTF8.GetBytes(instance.message);
					ProtocolParser.WriteBytes(stream, bytes);
				}
				stream.WriteByte(24);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			}
			
			/// <summary>
			/// Serializes into a MemoryStream and returns a copy holding only the written bytes.
			/// </summary>
			public static byte[] SerializeToBytes(SSaveVimProj.SProgress instance)
			{
				using (var ms = new MemoryStream())
				{
					SSaveVimProj.SProgress.Serialize(ms, instance);
					return ms.ToArray();
				}
			}
					
		}
		
	}
	
}
