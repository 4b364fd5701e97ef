/*
 * Wraps a list of SProjectLink entries as a protocol buffers message with one repeated field,
 * field 1, in which each entry is an embedded message. After any read, link is non-null: each read
 * loop first creates an empty list if needed, then appends one SProjectLink for each key-10 record
 * through SProjectLink.DeserializeLengthDelimited. Serialize walks the list in order and writes
 * each entry as its own key, length and bytes, so entry order survives a round trip.
 */
using System;
using System.Collections.Generic;
namespace vim
{
	public class SProjectLinks
	{
		public List<vim.SProjectLink> link { get; set; }
		
		public SProjectLinks()
		{
		}
		
		/// <summary>
		/// Reads until end of stream, which suits a stream holding only this message.
		/// </summary>
		public static vim.SProjectLinks Deserialize(System.IO.Stream stream)
		{
			vim.SProjectLinks instance = new vim.SProjectLinks();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static vim.SProjectLinks DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.SProjectLinks instance = new vim.SProjectLinks();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static vim.SProjectLinks DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.SProjectLinks instance = new vim.SProjectLinks();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static vim.SProjectLinks Deserialize(byte[] buffer)
		{
			vim.SProjectLinks instance = new vim.SProjectLinks();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// If the instance already has entries, the decoded entries are appended after them rather
		/// than replacing them.
		/// </summary>
		public static vim.SProjectLinks Deserialize(byte[] buffer, vim.SProjectLinks instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static vim.SProjectLinks Deserialize(System.IO.Stream stream, vim.SProjectLinks instance)
		{
			// Makes sure link is an empty list, not null, even when the input contains no entries.
			if (instance.link == null)
				instance.link = new List<vim.SProjectLink>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
				// Key 10 is field 1 with wire type 2. Each occurrence is one entry, and the
				// entry's own byte count is consumed by SProjectLink.DeserializeLengthDelimited.
				case 10:
					instance.link.Add(vim.SProjectLink.DeserializeLengthDelimited(stream));
					continue;
				// Other keys are decoded and their values skipped; field 0 aborts the read with an
				// IOException.
				default:
					SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			
			return instance;
		}
		
		public static vim.SProjectLinks DeserializeLengthDelimited(System.IO.Stream stream, vim.SProjectLinks instance)
		{
			if (instance.link == null)
				instance.link = new List<vim.SProjectLink>();
			// The prefix is read before Position, so the limit begins right after it. For example,
			// a two-byte prefix holding 200 read at position 0 gives a limit of 202.
			long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// End of stream before the limit means the list was cut short.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					instance.link.Add(vim.SProjectLink.DeserializeLengthDelimited(stream));
					continue;
				default:
					SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			// An entry whose bytes overran the declared length leaves Position past the limit, and
			// that is reported here.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static vim.SProjectLinks DeserializeLength(System.IO.Stream stream, int length, vim.SProjectLinks instance)
		{
			if (instance.link == null)
				instance.link = new List<vim.SProjectLink>();
			// The bound comes from the caller's length, with no prefix read.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					instance.link.Add(vim.SProjectLink.DeserializeLengthDelimited(stream));
					continue;
				default:
					SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static void Serialize(System.IO.Stream stream, vim.SProjectLinks instance)
		{
			// A null list and an empty list both write zero bytes, and both read back as an empty
			// list.
			if (instance.link != null)
			{
				foreach (vim.SProjectLink instanceItem in instance.link)
				{
					stream.WriteByte(10);
					// Each entry is written to its own scratch stream so that its length can come
					// before it. Only objSize bytes of GetBuffer's array are copied.
					using (var ms = new System.IO.MemoryStream())
					{
						vim.SProjectLink.Serialize(ms, instanceItem);
						uint objSize = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objSize);
						stream.Write(ms.GetBuffer(), 0, (int)objSize);
					}
				}
			}
		}
		
		public static byte[] SerializeToBytes(vim.SProjectLinks instance)
		{
			// Returns a right-sized copy of the encoded list.
			using (var ms = new System.IO.MemoryStream())
			{
				vim.SProjectLinks.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
