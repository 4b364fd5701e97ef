/*
 * Turns a write callback into a read-only, seekable stream. The callback runs once, on the first
 * use of Data through Position, Read or Seek, or through Length when no getLength is given. It
 * writes into a MemoryStream that is then rewound and serves all later reads. Dispose frees that
 * buffer only if it was ever made.
 */
using System;
using System.IO;

namespace ralveto
{
	/// <summary>
	/// Read-only stream whose bytes are produced by writeFunc: on first use the function writes them into memory.
	/// Length is getLength when given, else the length written.
	/// </summary>
	public class DelegateStream : Stream
	{
		private readonly Action<Stream> writeFunc;
		private readonly Func<long> getLength;
		private MemoryStream data;

		public DelegateStream(Action<Stream> writeFunc, Func<long> getLength = null)
		{
			if (writeFunc == null)
				throw new ArgumentNullException("writeFunc");
			this.writeFunc = writeFunc;
			this.getLength = getLength;
		}

		private MemoryStream Data
		{
			get
			{
				if (data == null)
				{
					data = new MemoryStream();
					writeFunc(data);
					// Rewinds the buffer after writeFunc leaves it at its end, so the first Read
					// starts at byte 0.
					data.Position = 0;
				}
				return data;
			}
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return true; } }
		public override bool CanWrite { get { return false; } }
		/// <summary>
		/// When getLength is given, Length reports its value without running writeFunc, so it need
		/// not match the bytes Read returns.
		/// </summary>
		public override long Length { get { return getLength != null ? getLength() : Data.Length; } }
		public override long Position { get { return Data.Position; } set { Data.Position = value; } }
		public override void Flush() { }
		public override int Read(byte[] buffer, int offset, int count) { return Data.Read(buffer, offset, count); }
		public override long Seek(long offset, SeekOrigin origin) { return Data.Seek(offset, origin); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
		public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

		protected override void Dispose(bool disposing)
		{
			// Checks the field rather than the Data property, so disposing an unused stream never
			// runs writeFunc.
			if (disposing && data != null)
				data.Dispose();
			base.Dispose(disposing);
		}
	}
}
