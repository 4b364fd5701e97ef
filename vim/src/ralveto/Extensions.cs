using System.IO;
using System.Xml;

namespace ralveto.Extensions
{
	public static class XmlReaderExtensions
	{
		/// <summary>Bytes of the underlying stream read so far by the reader (the reader buffers ahead, so this is an upper bound).</summary>
		public static long GetPosition(this XmlReader reader, StreamReader sreader)
		{
			return sreader.BaseStream.Position;
		}
	}
}
