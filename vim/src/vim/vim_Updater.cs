/*
 * Two message classes, UpdaterArgs and DownloaderArgs, hold plain get/set values and convert
 * themselves to and from the Protocol Buffers wire format through SilentOrbit's ProtocolParser.
 * Every public Deserialize overload leads to a per-class ReadField, either by reading to the end
 * of the stream or through ReadUntil up to a computed byte limit. ReadField maps precomputed key
 * bytes to properties and skips fields it does not know. Serialize writes fields in ascending
 * field-number order, and SerializeToBytes wraps it in a MemoryStream. DownloaderArgs needs its
 * lists created by EnsureLists before any field is read, because its repeated fields append.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
		/// <summary>
		/// Each property's field number is fixed by its key byte in ReadField and Serialize. A key
		/// byte is the field number shifted left three bits, or-ed with the wire type: update_only
		/// (field 1, varint) gives 8, and bucket (field 2, length-delimited) gives (2 &lt;&lt; 3) |
		/// 2 = 18.
		/// </summary>
		public class UpdaterArgs
		{
			public UpdaterArgs() {}

			private bool _update_only = default(bool);
			public bool update_only
			{
				get { return _update_only; }
				set { _update_only = value; }
			}

			private string _bucket = default(string);
			public string bucket
			{
				get { return _bucket; }
				set { _bucket = value; }
			}

			private string _folder = default(string);
			public string folder
			{
				get { return _folder; }
				set { _folder = value; }
			}

			private string _shared_location_path = default(string);
			public string shared_location_path
			{
				get { return _shared_location_path; }
				set { _shared_location_path = value; }
			}

			private int _revision = default(int);
			public int revision
			{
				get { return _revision; }
				set { _revision = value; }
			}

			private string _cr_name = default(string);
			public string cr_name
			{
				get { return _cr_name; }
				set { _cr_name = value; }
			}

			private int _cr_lic_id = default(int);
			public int cr_lic_id
			{
				get { return _cr_lic_id; }
				set { _cr_lic_id = value; }
			}

			private string _cr_lic_name = default(string);
			public string cr_lic_name
			{
				get { return _cr_lic_name; }
				set { _cr_lic_name = value; }
			}

			private int _cr_lic_role = default(int);
			public int cr_lic_role
			{
				get { return _cr_lic_role; }
				set { _cr_lic_role = value; }
			}

			private string _cr_lic_region = default(string);
			public string cr_lic_region
			{
				get { return _cr_lic_region; }
				set { _cr_lic_region = value; }
			}

			private bool _cr_lic_frozen = default(bool);
			public bool cr_lic_frozen
			{
				get { return _cr_lic_frozen; }
				set { _cr_lic_frozen = value; }
			}

			private bool _cr_is_cloud = default(bool);
			public bool cr_is_cloud
			{
				get { return _cr_is_cloud; }
				set { _cr_is_cloud = value; }
			}

			private string _cr_shared_location_path = default(string);
			public string cr_shared_location_path
			{
				get { return _cr_shared_location_path; }
				set { _cr_shared_location_path = value; }
			}

			private bool _cr_is_full_scene = default(bool);
			public bool cr_is_full_scene
			{
				get { return _cr_is_full_scene; }
				set { _cr_is_full_scene = value; }
			}

			private int _result = default(int);
			public int result
			{
				get { return _result; }
				set { _result = value; }
			}

			private string _result_info = default(string);
			public string result_info
			{
				get { return _result_info; }
				set { _result_info = value; }
			}

			private int _license_id = default(int);
			public int license_id
			{
				get { return _license_id; }
				set { _license_id = value; }
			}

			private int _license_role = default(int);
			public int license_role
			{
				get { return _license_role; }
				set { _license_role = value; }
			}

			private bool _check_permission = default(bool);
			public bool check_permission
			{
				get { return _check_permission; }
				set { _check_permission = value; }
			}

			/// <summary>
			/// These convenience overloads create a new instance and delegate to the
			/// instance-taking forms below.
			/// </summary>
			public static UpdaterArgs Deserialize(Stream stream)
			{
				UpdaterArgs instance = new UpdaterArgs();
				Deserialize(stream, instance);
				return instance;
			}

			public static UpdaterArgs DeserializeLengthDelimited(Stream stream)
			{
				UpdaterArgs instance = new UpdaterArgs();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static UpdaterArgs DeserializeLength(Stream stream, int length)
			{
				UpdaterArgs instance = new UpdaterArgs();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// The byte-array forms treat the whole buffer as one message.
			/// </summary>
			public static UpdaterArgs Deserialize(byte[] buffer)
			{
				UpdaterArgs instance = new UpdaterArgs();
				using (MemoryStream ms = new MemoryStream(buffer))
				{
					Deserialize(ms, instance);
				}
				return instance;
			}

			/// <summary>
			/// Fills an existing instance: fields present in buffer overwrite its values, and
			/// absent ones keep what the instance already had.
			/// </summary>
			public static UpdaterArgs Deserialize(byte[] buffer, UpdaterArgs instance)
			{
				using (MemoryStream ms = new MemoryStream(buffer))
				{
					Deserialize(ms, instance);
				}
				return instance;
			}

			/// <summary>
			/// Reads fields until ReadByte returns -1, so the whole remaining stream is taken as
			/// one message.
			/// </summary>
			public static UpdaterArgs Deserialize(Stream stream, UpdaterArgs instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					ReadField(stream, keyByte, instance);
				}
				return instance;
			}

			/// <summary>
			/// The message is prefixed by its byte length as a varint, and adding the position
			/// after that prefix gives an absolute end offset. Example: at Position 10 a one-byte
			/// prefix of 5 leaves Position at 11 and limit at 16. The stream must report Position.
			/// </summary>
			public static UpdaterArgs DeserializeLengthDelimited(Stream stream, UpdaterArgs instance)
			{
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				ReadUntil(stream, limit, instance);
				return instance;
			}

			/// <summary>
			/// Like the length-delimited form, except the caller supplies the byte count instead of
			/// reading it from the stream.
			/// </summary>
			public static UpdaterArgs DeserializeLength(Stream stream, int length, UpdaterArgs instance)
			{
				long limit = stream.Position + length;
				ReadUntil(stream, limit, instance);
				return instance;
			}

			/// <summary>
			/// Stops exactly at limit. Ending past it means a field's payload crossed the message
			/// boundary, which raises InvalidOperationException. Running out of stream before the
			/// limit raises EndOfStreamException.
			/// </summary>
			private static void ReadUntil(Stream stream, long limit, UpdaterArgs instance)
			{
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					ReadField(stream, keyByte, instance);
				}
			}

			/// <summary>
			/// Field numbers 1 to 15 fit a one-byte key, so the first switch matches whole key
			/// bytes, and each case already implies its wire type. The same field arriving with
			/// another wire type gives a different byte, falls through to the generic path and is
			/// skipped.
			/// </summary>
			private static void ReadField(Stream stream, int keyByte, UpdaterArgs instance)
			{
				switch (keyByte)
				{
					case 8:
						instance.update_only = ProtocolParser.ReadBool(stream);
						return;
					case 18:
						instance.bucket = ProtocolParser.ReadString(stream);
						return;
					case 26:
						instance.folder = ProtocolParser.ReadString(stream);
						return;
					case 34:
						instance.shared_location_path = ProtocolParser.ReadString(stream);
						return;
					case 40:
						// Varints are read as 64-bit and narrowed to int. A negative value written
						// by Serialize comes back unchanged: -1 goes out as ulong
						// 0xFFFFFFFFFFFFFFFF and narrows back to -1.
						instance.revision = (int)ProtocolParser.ReadUInt64(stream);
						return;
					case 50:
						instance.cr_name = ProtocolParser.ReadString(stream);
						return;
					case 56:
						instance.cr_lic_id = (int)ProtocolParser.ReadUInt64(stream);
						return;
					case 66:
						instance.cr_lic_name = ProtocolParser.ReadString(stream);
						return;
					case 72:
						instance.cr_lic_role = (int)ProtocolParser.ReadUInt64(stream);
						return;
					case 82:
						instance.cr_lic_region = ProtocolParser.ReadString(stream);
						return;
					case 88:
						instance.cr_lic_frozen = ProtocolParser.ReadBool(stream);
						return;
					case 96:
						instance.cr_is_cloud = ProtocolParser.ReadBool(stream);
						return;
					case 106:
						instance.cr_shared_location_path = ProtocolParser.ReadString(stream);
						return;
					case 112:
						instance.cr_is_full_scene = ProtocolParser.ReadBool(stream);
						return;
					case 120:
						instance.result = (int)ProtocolParser.ReadUInt64(stream);
						return;
				}

				// Keys of fields 16 and above take two varint bytes, so ReadKey combines keyByte
				// with the bytes that follow. For example, 130 then 1 decodes to field 16, wire
				// type 2.
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					// Field 0 is never valid in protobuf, so seeing it means the reader has lost
					// alignment with the data.
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					case 16:
						if (key.WireType != Wire.LengthDelimited)
							return;
						instance.result_info = ProtocolParser.ReadString(stream);
						return;
					case 17:
						if (key.WireType != Wire.Varint)
							return;
						instance.license_id = (int)ProtocolParser.ReadUInt64(stream);
						return;
					case 18:
						if (key.WireType != Wire.Varint)
							return;
						instance.license_role = (int)ProtocolParser.ReadUInt64(stream);
						return;
					case 19:
						if (key.WireType != Wire.Varint)
							return;
						instance.check_permission = ProtocolParser.ReadBool(stream);
						return;
					// Unknown fields are skipped according to their wire type, so data that
					// carries extra fields still loads.
					default:
						ProtocolParser.SkipKey(stream, key);
						return;
				}
			}

			/// <summary>
			/// Booleans and integers are written even when they hold their default values. Null
			/// strings are left out, so reading the result back leaves those strings null.
			/// </summary>
			public static void Serialize(Stream stream, UpdaterArgs instance)
			{
				stream.WriteByte(8);
				ProtocolParser.WriteBool(stream, instance.update_only);
				if (instance.bucket != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.bucket));
				}
				if (instance.folder != null)
				{
					stream.WriteByte(26);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.folder));
				}
				if (instance.shared_location_path != null)
				{
					stream.WriteByte(34);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.shared_location_path));
				}
				stream.WriteByte(40);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.revision);
				if (instance.cr_name != null)
				{
					stream.WriteByte(50);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.cr_name));
				}
				stream.WriteByte(56);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.cr_lic_id);
				if (instance.cr_lic_name != null)
				{
					stream.WriteByte(66);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.cr_lic_name));
				}
				stream.WriteByte(72);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.cr_lic_role);
				if (instance.cr_lic_region != null)
				{
					stream.WriteByte(82);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.cr_lic_region));
				}
				stream.WriteByte(88);
				ProtocolParser.WriteBool(stream, instance.cr_lic_frozen);
				stream.WriteByte(96);
				ProtocolParser.WriteBool(stream, instance.cr_is_cloud);
				if (instance.cr_shared_location_path != null)
				{
					stream.WriteByte(106);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.cr_shared_location_path));
				}
				stream.WriteByte(112);
				ProtocolParser.WriteBool(stream, instance.cr_is_full_scene);
				stream.WriteByte(120);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.result);
				if (instance.result_info != null)
				{
					// Field 16 is the first that needs a two-byte key. (16 << 3) | 2 = 130 does
					// not fit in seven bits, so it is written as 130 (low bits 2 plus the
					// continuation bit) followed by 1.
					stream.Write(new byte[] { 130, 1 }, 0, 2);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.result_info));
				}
				// The same two-byte scheme gives 136,1 for field 17, 144,1 for field 18 and 152,1
				// for field 19, all with varint wire type.
				stream.Write(new byte[] { 136, 1 }, 0, 2);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.license_id);
				stream.Write(new byte[] { 144, 1 }, 0, 2);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.license_role);
				stream.Write(new byte[] { 152, 1 }, 0, 2);
				ProtocolParser.WriteBool(stream, instance.check_permission);
			}

			/// <summary>
			/// ToArray copies the written bytes, so the returned array stays valid after the
			/// MemoryStream is disposed.
			/// </summary>
			public static byte[] SerializeToBytes(UpdaterArgs instance)
			{
				using (MemoryStream ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}


		/// <summary>
		/// Has the same reader and writer structure as UpdaterArgs but uses fields 1 to 9 only, so
		/// every known key fits in one byte. names and values are repeated string fields.
		/// </summary>
		public class DownloaderArgs
		{
			public DownloaderArgs() {}

			private string _url = default(string);
			public string url
			{
				get { return _url; }
				set { _url = value; }
			}

			private string _filename = default(string);
			public string filename
			{
				get { return _filename; }
				set { _filename = value; }
			}

			private int _timeout = default(int);
			public int timeout
			{
				get { return _timeout; }
				set { _timeout = value; }
			}

			private int _numAttemps = default(int);
			public int numAttemps
			{
				get { return _numAttemps; }
				set { _numAttemps = value; }
			}

			private int _priority = default(int);
			public int priority
			{
				get { return _priority; }
				set { _priority = value; }
			}

			private int _result = default(int);
			public int result
			{
				get { return _result; }
				set { _result = value; }
			}

			private string _result_info = default(string);
			public string result_info
			{
				get { return _result_info; }
				set { _result_info = value; }
			}

			/// <summary>
			/// Has no initializer, so it stays null on a new instance until EnsureLists runs or a
			/// caller sets it.
			/// </summary>
			private List<string> _names;
			public List<string> names
			{
				get { return _names; }
				set { _names = value; }
			}

			private List<string> _values;
			public List<string> values
			{
				get { return _values; }
				set { _values = value; }
			}

			public static DownloaderArgs Deserialize(Stream stream)
			{
				DownloaderArgs instance = new DownloaderArgs();
				Deserialize(stream, instance);
				return instance;
			}

			public static DownloaderArgs DeserializeLengthDelimited(Stream stream)
			{
				DownloaderArgs instance = new DownloaderArgs();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static DownloaderArgs DeserializeLength(Stream stream, int length)
			{
				DownloaderArgs instance = new DownloaderArgs();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static DownloaderArgs Deserialize(byte[] buffer)
			{
				DownloaderArgs instance = new DownloaderArgs();
				using (MemoryStream ms = new MemoryStream(buffer))
				{
					Deserialize(ms, instance);
				}
				return instance;
			}

			public static DownloaderArgs Deserialize(byte[] buffer, DownloaderArgs instance)
			{
				using (MemoryStream ms = new MemoryStream(buffer))
				{
					Deserialize(ms, instance);
				}
				return instance;
			}

			/// <summary>
			/// EnsureLists runs first because ReadField appends to names and values rather than
			/// assigning them.
			/// </summary>
			public static DownloaderArgs Deserialize(Stream stream, DownloaderArgs instance)
			{
				EnsureLists(instance);
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					ReadField(stream, keyByte, instance);
				}
				return instance;
			}

			public static DownloaderArgs DeserializeLengthDelimited(Stream stream, DownloaderArgs instance)
			{
				EnsureLists(instance);
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				ReadUntil(stream, limit, instance);
				return instance;
			}

			public static DownloaderArgs DeserializeLength(Stream stream, int length, DownloaderArgs instance)
			{
				EnsureLists(instance);
				long limit = stream.Position + length;
				ReadUntil(stream, limit, instance);
				return instance;
			}

			/// <summary>
			/// Creates only the lists that are missing and keeps existing ones, so deserializing
			/// into a reused instance appends to its earlier entries. Example: an instance holding
			/// names ["a"], read from data with name "b", ends with ["a", "b"].
			/// </summary>
			private static void EnsureLists(DownloaderArgs instance)
			{
				if (instance.names == null)
					instance.names = new List<string>();
				if (instance.values == null)
					instance.values = new List<string>();
			}

			private static void ReadUntil(Stream stream, long limit, DownloaderArgs instance)
			{
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					ReadField(stream, keyByte, instance);
				}
			}

			private static void ReadField(Stream stream, int keyByte, DownloaderArgs instance)
			{
				switch (keyByte)
				{
					case 10:
						instance.url = ProtocolParser.ReadString(stream);
						return;
					case 18:
						instance.filename = ProtocolParser.ReadString(stream);
						return;
					case 24:
						instance.timeout = (int)ProtocolParser.ReadUInt64(stream);
						return;
					case 32:
						instance.numAttemps = (int)ProtocolParser.ReadUInt64(stream);
						return;
					case 40:
						instance.priority = (int)ProtocolParser.ReadUInt64(stream);
						return;
					case 48:
						instance.result = (int)ProtocolParser.ReadUInt64(stream);
						return;
					case 58:
						instance.result_info = ProtocolParser.ReadString(stream);
						return;
					case 66:
						// Each occurrence of key 66 (field 8, length-delimited) adds one entry.
						// Entries keep their order in the data, and duplicates are kept.
						instance.names.Add(ProtocolParser.ReadString(stream));
						return;
					case 74:
						instance.values.Add(ProtocolParser.ReadString(stream));
						return;
				}

				// No multi-byte keys are known here. Every other key, including fields 1 to 9 with
				// an unexpected wire type, is decoded only so its payload can be skipped.
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}

			public static void Serialize(Stream stream, DownloaderArgs instance)
			{
				if (instance.url != null)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.url));
				}
				if (instance.filename != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.filename));
				}
				// timeout, numAttemps, priority and result are always written, even when they are
				// zero.
				stream.WriteByte(24);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.timeout);
				stream.WriteByte(32);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.numAttemps);
				stream.WriteByte(40);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.priority);
				stream.WriteByte(48);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.result);
				if (instance.result_info != null)
				{
					stream.WriteByte(58);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.result_info));
				}
				// A null list and an empty list both write nothing, so a reader cannot tell them
				// apart; deserializing into a new instance yields an empty list in either case.
				if (instance.names != null)
				{
					foreach (string name in instance.names)
					{
						stream.WriteByte(66);
						ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(name));
					}
				}
				if (instance.values != null)
				{
					foreach (string value in instance.values)
					{
						stream.WriteByte(74);
						ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(value));
					}
				}
			}

			public static byte[] SerializeToBytes(DownloaderArgs instance)
			{
				using (MemoryStream ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
}
