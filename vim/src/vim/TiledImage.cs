/*
 * Holds the layout of a tiled, mip-mapped image and reads and writes it in protobuf wire format
 * through SilentOrbit's ProtocolParser. The data nests three levels: the image has mip levels,
 * each mip level has rows, and each row has tile id strings. Every level can be parsed from a
 * whole stream, from a varint length-prefixed block or from a caller-given length. Serializing an
 * outer level writes each inner message to a temporary MemoryStream first, so its length can be
 * written ahead of it. The same instance also reads tile images out of a zip archive set with
 * SetStorage, either synchronously or on a worker thread, until Close releases the archive.
 */
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using SilentOrbit.ProtocolBuffers;
using amazon.lib;
using System;
using System.Runtime.Remoting.Messaging;

namespace vim
{
	/// <summary>
	/// The wire fields, the zip storage handle and the mip coordinate helpers share one instance,
	/// so width, height, borderSize and mip feed both serialization and the UV math.
	/// </summary>
	public class TiledImage
	{
		public TiledImage()
		{
		}

		/// <summary>
		/// Gets or sets the width.
		/// </summary>
		/// <value>The width.</value>
		public int width { get; set; }

		/// <summary>
		/// Gets or sets the height.
		/// </summary>
		/// <value>The height.</value>
		public int height { get; set; }

		/// <summary>
		/// Gets or sets the tile size.
		/// </summary>
		/// <value>The size of the tile.</value>
		public int tileSize { get; set; }

		/// <summary>
		/// Gets or sets the border size.
		/// </summary>
		/// <value>The size of the border.</value>
		public int borderSize { get; set; }

		/// <summary>
		/// One row of tiles, stored on the wire as repeated field 1 of length-delimited strings.
		/// </summary>
		public class Row
		{
			public Row()
			{
			}

			/// <summary>
			/// Gets or sets the tile identifier.
			/// </summary>
			/// <value>The tile identifier.</value>
			public List<string> tileId { get; set; }

			/// <summary>
			/// Reads until the stream ends, so the stream must hold exactly one Row; a Row nested
			/// in a larger message goes through DeserializeLengthDelimited instead.
			/// </summary>
			public static vim.TiledImage.Row Deserialize(Stream stream)
			{
				vim.TiledImage.Row instance = new vim.TiledImage.Row();
				Deserialize(stream, instance);
				return instance;
			}

			/// <summary>
			/// Expects a varint byte count before the message body, the form Mip.Serialize writes
			/// for each row.
			/// </summary>
			public static vim.TiledImage.Row DeserializeLengthDelimited(Stream stream)
			{
				vim.TiledImage.Row instance = new vim.TiledImage.Row();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			/// <summary>
			/// Takes the byte count from the caller instead of reading a prefix from the stream.
			/// </summary>
			public static vim.TiledImage.Row DeserializeLength(Stream stream, int length)
			{
				vim.TiledImage.Row instance = new vim.TiledImage.Row();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static vim.TiledImage.Row Deserialize(byte[] buffer)
			{
				vim.TiledImage.Row instance = new vim.TiledImage.Row();
				using (MemoryStream ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Merges into the given instance: tile ids already in its list are kept, and the
			/// parsed ones are appended after them.
			/// </summary>
			public static vim.TiledImage.Row Deserialize(byte[] buffer, vim.TiledImage.Row instance)
			{
				using (MemoryStream ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Core reader that the whole-stream overloads use; an empty stream returns the
			/// instance with an empty tileId list.
			/// </summary>
			public static vim.TiledImage.Row Deserialize(Stream stream, vim.TiledImage.Row instance)
			{
				// The list is created first so an empty message still leaves tileId non-null.
				if (instance.tileId == null)
					instance.tileId = new List<string>();
				while (true)
				{
					// ReadByte returns -1 at end of stream, which ends the message cleanly only
					// when it falls between fields.
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						// Key 10 is field 1 with wire type 2, i.e. (1 << 3) | 2, so it matches the
						// single-byte key of a tile id string.
						case 10:
							instance.tileId.Add(ProtocolParser.ReadString(stream));
							continue;
						default:
							// Any other key is decoded in full, continuation bytes included, so
							// fields with other numbers or wire types can be skipped.
							SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							// Field number 0 is never valid in protobuf, so it shows that reading
							// has lost alignment with the field boundaries.
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							// Unknown fields are skipped rather than rejected, so data carrying
							// extra fields still parses.
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}

			public static vim.TiledImage.Row DeserializeLengthDelimited(Stream stream, vim.TiledImage.Row instance)
			{
				if (instance.tileId == null)
					instance.tileId = new List<string>();
				// The limit is counted from the position after the prefix: a one-byte prefix of 5
				// read at position 10 leaves the position at 11, so the limit is 16.
				long limit = (long)ProtocolParser.ReadUInt32(stream) + stream.Position;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					// Inside a bounded block, running out of bytes is an error rather than a
					// normal end.
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.tileId.Add(ProtocolParser.ReadString(stream));
							continue;
						default:
							SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				// A field that crosses the limit leaves the position past it, and this check turns
				// that case into an exception.
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			public static vim.TiledImage.Row DeserializeLength(Stream stream, int length, vim.TiledImage.Row instance)
			{
				if (instance.tileId == null)
					instance.tileId = new List<string>();
				// Unlike the prefixed form, no bytes are consumed before the body, so the limit is
				// just the current position plus length.
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.tileId.Add(ProtocolParser.ReadString(stream));
							continue;
						default:
							SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// Writes no length for the row itself; the enclosing Mip adds it. A null list and an
			/// empty list both write zero bytes.
			/// </summary>
			public static void Serialize(Stream stream, vim.TiledImage.Row instance)
			{
				if (instance.tileId != null)
					foreach (string i in instance.tileId)
					{
						// Each id is written as key 0x0A followed by a varint length and its UTF-8
						// bytes.
						stream.WriteByte(0xa);
						ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(i));
					}
			}

			public static byte[] SerializeToBytes(vim.TiledImage.Row instance)
			{
				using (MemoryStream ms = new MemoryStream())
				{
					vim.TiledImage.Row.Serialize(ms, instance);
					// ToArray returns only the written bytes, not the stream's whole internal
					// buffer.
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// One mip level, holding its rows as repeated embedded field 1.
		/// </summary>
		public class Mip
		{
			public Mip()
			{
			}

			/// <summary>
			/// Gets or sets the row.
			/// </summary>
			/// <value>The row.</value>
			public List<vim.TiledImage.Row> row { get; set; }

			public static vim.TiledImage.Mip Deserialize(Stream stream)
			{
				vim.TiledImage.Mip instance = new vim.TiledImage.Mip();
				Deserialize(stream, instance);
				return instance;
			}

			public static vim.TiledImage.Mip DeserializeLengthDelimited(Stream stream)
			{
				vim.TiledImage.Mip instance = new vim.TiledImage.Mip();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static vim.TiledImage.Mip DeserializeLength(Stream stream, int length)
			{
				vim.TiledImage.Mip instance = new vim.TiledImage.Mip();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static vim.TiledImage.Mip Deserialize(byte[] buffer)
			{
				vim.TiledImage.Mip instance = new vim.TiledImage.Mip();
				using (MemoryStream ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static vim.TiledImage.Mip Deserialize(byte[] buffer, vim.TiledImage.Mip instance)
			{
				using (MemoryStream ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static vim.TiledImage.Mip Deserialize(Stream stream, vim.TiledImage.Mip instance)
			{
				if (instance.row == null)
					instance.row = new List<vim.TiledImage.Row>();
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 10:
							// Each Row reads its own length prefix, so the Mip loop resumes
							// exactly after that row's bytes.
							instance.row.Add(vim.TiledImage.Row.DeserializeLengthDelimited(stream));
							continue;
						default:
							SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}

			public static vim.TiledImage.Mip DeserializeLengthDelimited(Stream stream, vim.TiledImage.Mip instance)
			{
				if (instance.row == null)
					instance.row = new List<vim.TiledImage.Row>();
				long limit = (long)ProtocolParser.ReadUInt32(stream) + stream.Position;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.row.Add(vim.TiledImage.Row.DeserializeLengthDelimited(stream));
							continue;
						default:
							SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			public static vim.TiledImage.Mip DeserializeLength(Stream stream, int length, vim.TiledImage.Mip instance)
			{
				if (instance.row == null)
					instance.row = new List<vim.TiledImage.Row>();
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.row.Add(vim.TiledImage.Row.DeserializeLengthDelimited(stream));
							continue;
						default:
							SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// Rows are written in list order, and Deserialize appends them in the same order, so
			/// row order round-trips.
			/// </summary>
			public static void Serialize(Stream stream, vim.TiledImage.Mip instance)
			{
				if (instance.row != null)
					foreach (vim.TiledImage.Row i in instance.row)
					{
						stream.WriteByte(0xa);
						// The row is written to a scratch stream first because its byte length has
						// to appear before its body.
						using (MemoryStream ms = new MemoryStream())
						{
							vim.TiledImage.Row.Serialize(ms, i);
							uint len = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, len);
							// GetBuffer can be larger than the written data, so the write is cut
							// to len bytes.
							stream.Write(ms.GetBuffer(), 0, (int)len);
						}
					}
			}

			public static byte[] SerializeToBytes(vim.TiledImage.Mip instance)
			{
				using (MemoryStream ms = new MemoryStream())
				{
					vim.TiledImage.Mip.Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Gets or sets the mip.
		/// </summary>
		/// <value>The mip.</value>
		public List<vim.TiledImage.Mip> mip { get; set; }

		/// <summary>
		/// Gets or sets the hash.
		/// </summary>
		/// <value>The hash.</value>
		public ulong hash { get; set; }

		public static vim.TiledImage Deserialize(Stream stream)
		{
			vim.TiledImage instance = new vim.TiledImage();
			Deserialize(stream, instance);
			return instance;
		}

		public static vim.TiledImage DeserializeLengthDelimited(Stream stream)
		{
			vim.TiledImage instance = new vim.TiledImage();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.TiledImage DeserializeLength(Stream stream, int length)
		{
			vim.TiledImage instance = new vim.TiledImage();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.TiledImage Deserialize(byte[] buffer)
		{
			vim.TiledImage instance = new vim.TiledImage();
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.TiledImage Deserialize(byte[] buffer, vim.TiledImage instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Scalar fields may arrive in any order; a repeated scalar overwrites the earlier value,
		/// while each mip entry is appended.
		/// </summary>
		public static vim.TiledImage Deserialize(Stream stream, vim.TiledImage instance)
		{
			if (instance.mip == null)
				instance.mip = new List<vim.TiledImage.Mip>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Keys 8, 16, 24, 32 and 48 are fields 1 to 4 and 6 with varint wire type 0;
					// key 42 is field 5, length-delimited.
					case 8:
						// The 64-bit varint is narrowed to int to fit the property type.
						instance.width = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.height = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.tileSize = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.borderSize = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						// Each embedded Mip reads its own length prefix, so the image's own loop
						// continues at the next key.
						instance.mip.Add(vim.TiledImage.Mip.DeserializeLengthDelimited(stream));
						continue;
					case 48:
						instance.hash = ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static vim.TiledImage DeserializeLengthDelimited(Stream stream, vim.TiledImage instance)
		{
			if (instance.mip == null)
				instance.mip = new List<vim.TiledImage.Mip>();
			long limit = (long)ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.width = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.height = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.tileSize = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.borderSize = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.mip.Add(vim.TiledImage.Mip.DeserializeLengthDelimited(stream));
						continue;
					case 48:
						instance.hash = ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static vim.TiledImage DeserializeLength(Stream stream, int length, vim.TiledImage instance)
		{
			if (instance.mip == null)
				instance.mip = new List<vim.TiledImage.Mip>();
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.width = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.height = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.tileSize = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.borderSize = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.mip.Add(vim.TiledImage.Mip.DeserializeLengthDelimited(stream));
						continue;
					case 48:
						instance.hash = ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// All four sizes and the hash are always written, even when zero, and fields go out in
		/// number order 1 to 6 with mips in list order.
		/// </summary>
		public static void Serialize(Stream stream, vim.TiledImage instance)
		{
			stream.WriteByte(0x8);
			// In an unchecked context a negative width converts to a large ulong, e.g. -1 becomes
			// 2^64 - 1 and takes ten varint bytes.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.width);
			stream.WriteByte(0x10);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.height);
			stream.WriteByte(0x18);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.tileSize);
			stream.WriteByte(0x20);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.borderSize);
			if (instance.mip != null)
				foreach (vim.TiledImage.Mip i in instance.mip)
				{
					// Each mip level is buffered in its own MemoryStream so its byte length can be
					// written before it, as with rows inside a mip.
					stream.WriteByte(0x2a);
					using (MemoryStream ms = new MemoryStream())
					{
						vim.TiledImage.Mip.Serialize(ms, i);
						uint len = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, len);
						stream.Write(ms.GetBuffer(), 0, (int)len);
					}
				}
			stream.WriteByte(0x30);
			ProtocolParser.WriteUInt64(stream, instance.hash);
		}

		public static byte[] SerializeToBytes(vim.TiledImage instance)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				vim.TiledImage.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Name and UserData are not written by Serialize or read by Deserialize, so they exist
		/// only in memory.
		/// </summary>
		public string Name { get; set; }
		public object UserData { get; set; }
		/// <summary>
		/// Zip archive that tiles are read from; this instance closes it in Close and when
		/// SetStorage replaces it.
		/// </summary>
		private ZipFile currentTileImage = null;
		/// <summary>
		/// Set by Close and cleared by SetStorage; GetTile checks it along with the null handle.
		/// </summary>
		private bool isDisposed_;

		/// <summary>
		/// Closes any archive already held before storing the new one, so only one archive is open
		/// per instance.
		/// </summary>
		public void SetStorage(ZipFile zf)
		{
			Close();
			currentTileImage = zf;
			isDisposed_ = false;
		}

		/// <summary>
		/// Does nothing when no archive is held; otherwise it marks the instance disposed, closes
		/// the archive and drops the reference.
		/// </summary>
		public void Close()
		{
			if (currentTileImage != null)
			{
				isDisposed_ = true;
				currentTileImage.Close();
				currentTileImage = null;
			}
		}

		/// <summary>
		/// Returns null when no archive is set or after Close, and also when lookup or copying
		/// throws, so callers cannot tell a missing archive from a failed read.
		/// </summary>
		public Stream GetTile(string tileId)
		{
			if (currentTileImage == null || isDisposed_)
			{
				Log.Write("GetTile returns null (currentTileImage={0}, isDisposed_={1})", currentTileImage, isDisposed_);
				return null;
			}

			try
			{
				// The entry name is the tile id followed by SSheet.IMAGE_EXT.
				var entry = currentTileImage.GetEntry(tileId + SSheet.IMAGE_EXT);
				using (var inputStream = currentTileImage.GetInputStream(entry))
				{
					// The entry is copied fully into memory so the returned stream does not depend
					// on the archive staying open after this call.
					var ms = new MemoryStream();
					// The 16384-byte array is the copy buffer that StreamUtils.Copy moves data
					// through.
					StreamUtils.Copy(inputStream, ms, new byte[16384]);
					// The position is rewound after copying, otherwise the caller would start
					// reading at the end and get no bytes.
					ms.Position = 0;
					return ms;
				}
			}
			catch (System.Exception e)
			{
				Log.Write("GetTile : {0}", e.Message);
				return null;
			}
		}

		/// <summary>
		/// A named delegate type is needed to run GetTile through BeginInvoke and EndInvoke.
		/// </summary>
		public delegate Stream getTileDelegate(string tileId);

		/// <summary>
		/// Asynchronously request a tile
		/// </summary>
		/// <param name="tileId">Tile identifier.</param>
		/// <param name="answer">Callback when the request is complete. The stream can be null.</param>
		public IAsyncResult RequestTile(string tileId, Action<System.IO.Stream> answer)
		{
			// GetTile runs through asynchronous delegate invocation, and the callback below runs
			// when it finishes, not on the caller's thread.
			getTileDelegate asyncFn = GetTile;

			AsyncCallback asyncCallback = delegate(IAsyncResult ar)
			{
				// The callback casts to AsyncResult to get back the delegate that started the
				// call, which it needs to call EndInvoke.
				AsyncResult ret = (AsyncResult)ar;
				getTileDelegate fn = (getTileDelegate)ret.AsyncDelegate;
				Stream tileStream = null;
				try
				{
					// EndInvoke gives back GetTile's result and rethrows anything it threw; on
					// failure tileStream stays null and answer still runs.
					tileStream = fn.EndInvoke(ar);
				}
				catch (Exception e)
				{
					Log.Write("RequestTile.AsyncCallback : {0}", e.Message);
				}
				try
				{
					// Exceptions thrown by the caller's callback are logged and swallowed, so
					// nothing escapes from the completion callback.
					if (answer != null)
						answer(tileStream);
				}
				catch (Exception e2)
				{
					Log.Write("RequestTile.AsyncCallback.answer : {0}", e2.Message);
				}
				return;
			};

			// The returned IAsyncResult lets callers wait for completion; no state object is
			// passed.
			return asyncFn.BeginInvoke(tileId, asyncCallback, null);
		}

		/// Return the center of the mip mapping in U, V
		private void GetCenter(int srcMip, ref float dstW, ref float dstH, bool subBorders = false)
		{
			// Each mip level halves the size by shifting: width 1000 at mip 2 gives 250.
			int orgPixelsW_src = width >> srcMip;
			int orgPixelsH_src = height >> srcMip;

			if (subBorders)
			{
				// With borders removed, a 250-pixel level with 4 tiles across and borderSize 2
				// loses 2 × 2 × 4 = 16, leaving 234, so the centre is 117. The level must have at
				// least one row.
				orgPixelsW_src -= 2 * borderSize * mip[srcMip].row[0].tileId.Count;
				orgPixelsH_src -= 2 * borderSize * mip[srcMip].row.Count;
			}

			dstW = 0.5f * orgPixelsW_src;
			dstH = 0.5f * orgPixelsH_src;
		}

		private void ConvertUV(int srcMip, int dstMip, float srcU, float srcV, ref float dstU, ref float dstV, bool subBorders = false)
		{
			// Pixel sizes of both levels come from the same shifts as in GetCenter, and borders
			// are removed the same way when subBorders is set.
			int orgPixelsW_src = width >> srcMip;
			int orgPixelsH_src = height >> srcMip;
			int orgPixelsW_dst = width >> dstMip;
			int orgPixelsH_dst = height >> dstMip;

			if (subBorders)
			{
				orgPixelsW_src -= 2 * borderSize * mip[srcMip].row[0].tileId.Count;
				orgPixelsH_src -= 2 * borderSize * mip[srcMip].row.Count;
				orgPixelsW_dst -= 2 * borderSize * mip[dstMip].row[0].tileId.Count;
				orgPixelsH_dst -= 2 * borderSize * mip[dstMip].row.Count;
			}


			// The 1.0f factor forces float division; with integers 512 / 1024 would truncate to 0.
			// A zero destination size gives infinity or NaN, not an exception.
			float div_srcU_To_dstU = 1.0f * orgPixelsW_src / orgPixelsW_dst;
			float div_srcV_To_dstV = 1.0f * orgPixelsH_src / orgPixelsH_dst;

			// Coordinates are multiplied by source size over destination size: width 1024, source
			// mip 1 and destination mip 0 give 512 / 1024 = 0.5, so srcU 100 becomes dstU 50.
			dstU = srcU * div_srcU_To_dstU;
			dstV = srcV * div_srcV_To_dstV;
		}
	}
}
