/*
 * Reads and writes a message with a single optional string, name, in the protocol buffer wire
 * format through the SilentOrbit ProtocolParser helpers. The Deserialize overloads either create
 * an instance or fill a given one. They reach one of three loops that stop at end of stream, after
 * a varint length prefix, or after a caller-given byte count. Each loop stores the string from
 * field 1 and skips other fields. Serialize emits that field only when name is set, and
 * SerializeToBytes runs it over a MemoryStream.
 */
using System;
namespace vim
{
	public class User
	{
		public string name { get; set; }
	
		public static User Deserialize(System.IO.Stream stream)
		{
			var instance = new User();
			Deserialize(stream, instance);
			return instance;
		}

		public static User DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new User();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static User DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new User();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static User Deserialize(byte[] buffer)
		{
			var instance = new User();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static User Deserialize(byte[] buffer, User instance)
		{
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// name is set only if field 1 appears, so filling an existing instance from a message
		/// without it leaves the old name in place.
		/// </summary>
		public static User Deserialize(System.IO.Stream stream, User instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					case 10:
					
						// Key 10 is field 1, length-delimited; if the field occurs more than once,
						// each read overwrites name, so the last value wins.
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
				}
			}

			return instance;
		}

		public static User DeserializeLengthDelimited(System.IO.Stream stream, User instance)
		{
			// The prefix counts bytes after itself; adding Position turns it into an absolute end,
			// so the stream must support Position.
			long len = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			len += stream.Position;
			while (true)
			{
				if (stream.Position >= len)
				{
					if (stream.Position == len)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					case 10:
					
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
				}
			}

			return instance;
		}

		public static User DeserializeLength(System.IO.Stream stream, int length, User instance)
		{
			// The end is fixed before reading, and overshooting it throws rather than silently
			// reading into the next message.
			long endPosition = stream.Position + length;
			while (true)
			{
				if (stream.Position >= endPosition)
				{
					if (stream.Position == endPosition)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					case 10:
					
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
				}
			}

			return instance;
		}

		public static void Serialize(System.IO.Stream stream, User instance)
		{
			// A null name writes no bytes at all, and reading that output back leaves name
			// unchanged, so it stays null on a new instance.
			if(instance.name != null)
			{
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream,
				System.Text.Encoding.UTF8.GetBytes(instance.name));
			}
		}

		/// <summary>
		/// The result has no outer length prefix; read it with Deserialize, or add a prefix before
		/// using DeserializeLengthDelimited.
		/// </summary>
		public static byte[] SerializeToBytes(global::vim.User instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
