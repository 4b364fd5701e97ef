
/*
 * Texture record: id, filePath, raw bytes in data, and their ImageFormat, which Helper.ext2format
 * derives from a path.
 */
namespace ralveto.description
{
    public class Texture
    {
        public int id;
        public string filePath;
        public byte[] data;
        public ImageFormat format;

        public enum ImageFormat
        {
            BMP,
            TGA,
            JPEG,
            PNG,
            DDS,
            UNKNOWN
        }
    }
}
