/*
 * Holds an identifier twice, as a System.Guid field and as a string, and puts only the string on
 * the wire as protocol buffer field 1. Serialize first calls BeforeSerialize to copy the Guid into
 * the string. Every deserialize path ends in AfterDeserialize, which parses the string back into
 * the Guid. The two members agree only right after one of these steps, so code that sets one of
 * them directly leaves the other out of step until the next read or write.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class SMarkerCacheId
	{
		public SMarkerCacheId(){}
		
		/// <summary>
		/// Not written to the stream itself; it is rebuilt from guid at the end of every read.
		/// </summary>
		public System.Guid GUID;

		public string guid {get; set; }

		/// <summary>
		/// Overwrites guid only when GUID is not Guid.Empty. Otherwise the existing string,
		/// possibly null, is kept and serialized as it is.
		/// </summary>
		public void update_guid()
		{
			if(GUID != System.Guid.Empty)
				this.guid = GUID.ToString();
		}

		/// <summary>
		/// Null, empty and unparsable strings all end up as Guid.Empty. The bare catch turns a
		/// format error into Guid.Empty rather than an exception.
		/// </summary>
		public void update_GUID()
		{
			if(string.IsNullOrEmpty(this.guid))
				this.GUID = System.Guid.Empty;
			else
			{
				try
				{
					this.GUID = new System.Guid(this.guid);
				}
				catch
				{
					this.GUID = System.Guid.Empty;
				}
			}
		}
		
		public void BeforeSerialize()
		{
			update_guid();
		}
		
		public void AfterDeserialize()
		{
			update_GUID();
		}
	
		public static vim.SMarkerCacheId Deserialize(System.IO.Stream stream)
		{
			var instance = new vim.SMarkerCacheId();
			Deserialize(stream, instance);
			return instance;
		}

		public static vim.SMarkerCacheId DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.SMarkerCacheId instance = new vim.SMarkerCacheId();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.SMarkerCacheId DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.SMarkerCacheId instance = new vim.SMarkerCacheId();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.SMarkerCacheId Deserialize(byte[] buffer)
		{
			vim.SMarkerCacheId instance = new vim.SMarkerCacheId();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SMarkerCacheId Deserialize(byte[] buffer, vim.SMarkerCacheId instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SMarkerCacheId Deserialize(System.IO.Stream stream, vim.SMarkerCacheId instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{	//stream.ReadByte returns -1 on EOF
	 				break;
				}
				
				switch (keyByte)
				{
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				case 10:
					instance.guid = ProtocolParser.ReadString(stream);
					continue;
				}
			}
			// Runs after the loop, so GUID reflects whatever guid holds at this point, including a
			// value the passed instance already had when no field 1 was read.
			instance.AfterDeserialize();
		
			return instance;
		}
	
		public static vim.SMarkerCacheId DeserializeLengthDelimited(Stream stream, vim.SMarkerCacheId instance)
		{
			long length = (long)ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)length, instance);
		}

		public static vim.SMarkerCacheId DeserializeLength(Stream stream, int length, vim.SMarkerCacheId instance)
		{
			long limit = stream.Position + length;
			while ((stream.Position < limit))
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
			switch (keyByte)
			{
			default:
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
				continue;
			case 10:
				instance.guid = ProtocolParser.ReadString(stream);
				continue;
			}

			}

			if(stream.Position != limit)
				 throw new System.InvalidOperationException("Read past max limit");
			// Reached only when the limit check passes; if an exception is thrown earlier, GUID is
			// not refreshed.
			instance.AfterDeserialize();
			return instance;
		}

		public static void Serialize(Stream stream, vim.SMarkerCacheId instance)
		{
			// Mutates the instance before writing: guid is refreshed from GUID when GUID is
			// non-empty.
			instance.BeforeSerialize();
			if(instance.guid != null)
			{
				stream.WriteByte(10);
				byte[] bytesguid = System.Text.Encoding.UTF8.GetBytes(instance.guid);
				ProtocolParser.WriteBytes(stream, bytesguid);
			}
		}
		
		public static byte[] SerializeToBytes(vim.SMarkerCacheId instance)
		{
			using(var ms = new MemoryStream())
			{                
				Serialize(ms, instance);   
				return ms.ToArray();
			}
		}

	}
	
}
