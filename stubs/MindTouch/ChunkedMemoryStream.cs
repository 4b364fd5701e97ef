// Stand-in for MindTouch.IO.ChunkedMemoryStream: a seekable in-memory stream kept in fixed-size chunks instead of one large array.
using System;
using System.Collections.Generic;
using System.IO;

namespace MindTouch.IO
{
	public class ChunkedMemoryStream : Stream
	{
		const int ChunkSize = 64 * 1024;

		List<byte[]> chunks = new List<byte[]>();
		long length;
		long position;
		bool closed;

		public ChunkedMemoryStream()
		{
		}

		/// <summary>
		/// capacity: bytes to reserve up front.
		/// </summary>
		public ChunkedMemoryStream(int capacity)
		{
			Reserve(Math.Max(0, capacity));
		}

		public override bool CanRead { get { return !closed; } }
		public override bool CanSeek { get { return !closed; } }
		public override bool CanWrite { get { return !closed; } }

		public override long Length
		{
			get { CheckOpen(); return length; }
		}

		public override long Position
		{
			get { CheckOpen(); return position; }
			set
			{
				CheckOpen();
				if (value < 0)
					throw new ArgumentOutOfRangeException("value");
				position = value;
			}
		}

		public override void Flush()
		{
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			CheckOpen();
			CheckArgs(buffer, offset, count);
			long available = length - position;
			if (available <= 0)
				return 0;
			int total = (int)Math.Min(count, available);
			int done = 0;
			while (done < total)
			{
				int chunkOffset = (int)(position % ChunkSize);
				int n = Math.Min(total - done, ChunkSize - chunkOffset);
				Buffer.BlockCopy(chunks[(int)(position / ChunkSize)], chunkOffset, buffer, offset + done, n);
				done += n;
				position += n;
			}
			return total;
		}

		public override int ReadByte()
		{
			CheckOpen();
			if (position >= length)
				return -1;
			byte b = chunks[(int)(position / ChunkSize)][position % ChunkSize];
			position++;
			return b;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			CheckOpen();
			CheckArgs(buffer, offset, count);
			long end = position + count;
			if (end > length)
				SetLength(end);
			int done = 0;
			while (done < count)
			{
				int chunkOffset = (int)(position % ChunkSize);
				int n = Math.Min(count - done, ChunkSize - chunkOffset);
				Buffer.BlockCopy(buffer, offset + done, chunks[(int)(position / ChunkSize)], chunkOffset, n);
				done += n;
				position += n;
			}
		}

		public override void WriteByte(byte value)
		{
			CheckOpen();
			if (position >= length)
				SetLength(position + 1);
			chunks[(int)(position / ChunkSize)][position % ChunkSize] = value;
			position++;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			CheckOpen();
			long target;
			switch (origin)
			{
				case SeekOrigin.Begin: target = offset; break;
				case SeekOrigin.Current: target = position + offset; break;
				case SeekOrigin.End: target = length + offset; break;
				default: throw new ArgumentException("origin");
			}
			if (target < 0)
				throw new IOException("Seek before the beginning of the stream");
			position = target;
			return position;
		}

		/// <summary>
		/// Grows with zero bytes or cuts the stream; a position past the new end moves to the end.
		/// </summary>
		public override void SetLength(long value)
		{
			CheckOpen();
			if (value < 0)
				throw new ArgumentOutOfRangeException("value");
			if (value < length)
			{
				// clear the cut bytes, so that growing again later reads zeros
				for (long p = value; p < length; )
				{
					int chunkOffset = (int)(p % ChunkSize);
					int n = (int)Math.Min(length - p, ChunkSize - chunkOffset);
					Array.Clear(chunks[(int)(p / ChunkSize)], chunkOffset, n);
					p += n;
				}
			}
			else
			{
				Reserve(value);
			}
			length = value;
			if (position > value)
				position = value;
		}

		/// <summary>
		/// Copies the whole content, whatever the position, into a new array.
		/// </summary>
		public byte[] ToArray()
		{
			CheckOpen();
			byte[] result = new byte[length];
			long p = 0;
			for (int i = 0; p < length; i++)
			{
				int n = (int)Math.Min(length - p, ChunkSize);
				Buffer.BlockCopy(chunks[i], 0, result, (int)p, n);
				p += n;
			}
			return result;
		}

		protected override void Dispose(bool disposing)
		{
			closed = true;
			chunks = null;
			base.Dispose(disposing);
		}

		void Reserve(long size)
		{
			while ((long)chunks.Count * ChunkSize < size)
				chunks.Add(new byte[ChunkSize]);
		}

		void CheckOpen()
		{
			if (closed)
				throw new ObjectDisposedException(GetType().Name);
		}

		static void CheckArgs(byte[] buffer, int offset, int count)
		{
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			if (offset < 0 || count < 0 || offset + count > buffer.Length)
				throw new ArgumentOutOfRangeException("offset");
		}
	}
}
