// Stand-in for ICSharpCode.SharpZipLib.Checksums.Crc32 of the older SharpZipLib copy the code was written against: the CRC-32 is computed by the package's Checksum.Crc32.
using System;

namespace ICSharpCode.SharpZipLib.Checksums
{
	public class Crc32
	{
		readonly ICSharpCode.SharpZipLib.Checksum.Crc32 crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();

		public long Value
		{
			get { return crc.Value; }
		}

		public void Update(byte[] buffer, int offset, int count)
		{
			crc.Update(new ArraySegment<byte>(buffer, offset, count));
		}
	}
}
