// Stand-in for the EXIF library ExifLib: reads a JPEG's orientation tag, with the work handed to the MetadataExtractor package.
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace ExifLib
{
	/// <summary>The EXIF orientation, named by where the stored image's first row and column belong on the upright picture:
	/// BottomRight is turned half round, TopRight needs a clockwise quarter turn, BottomLeft a counter-clockwise one.
	/// Unknown when the file has no tag; the mirrored values keep their EXIF numbers.</summary>
	public enum ExifOrientation
	{
		Unknown = 0,
		TopLeft = 1,
		BottomRight = 3,
		TopRight = 6,
		BottomLeft = 8
	}

	public class JpegInfo
	{
		public string FileName;
		public ExifOrientation Orientation = ExifOrientation.Unknown;
	}

	public static class ExifReader
	{
		public static JpegInfo ReadJpeg(FileInfo file)
		{
			JpegInfo info = new JpegInfo { FileName = file.FullName };
			try
			{
				ExifIfd0Directory ifd0 = ImageMetadataReader.ReadMetadata(file.FullName).OfType<ExifIfd0Directory>().FirstOrDefault();
				int orientation;
				if (ifd0 != null && ifd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out orientation))
				{
					info.Orientation = (ExifOrientation)orientation;
				}
			}
			catch (ImageProcessingException)
			{
			}
			catch (IOException)
			{
			}
			return info;
		}
	}
}
