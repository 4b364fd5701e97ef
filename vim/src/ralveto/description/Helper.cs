/*
 * Static helpers for comparing arrays element by element and for mapping a file path's extension
 * to a texture image format.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ralveto.description
{
    public static class Helper
    {
        /// <summary>
        /// Returns true when both arrays are null, false when only one is null or the lengths
        /// differ, and otherwise compares pairs with EqualityComparer&lt;T&gt;.Default; {1,2}
        /// against {1,3} fails at index 1.
        /// </summary>
        public static bool Equals<T>(this T[] array, T[] other)
        {
            if (array == null && other == null)
            {
                return true;
            }
            if (array == null || other == null)
            {
                return false;
            }
            if (array.Length != other.Length)
            {
                return false;
            }
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < array.Length; i++)
            {
                if (!comparer.Equals(array[i], other[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public static Texture.ImageFormat ext2format(string path)
        {
            try
            {
                // Without an extension the whole string is matched, so both "a/b.png" (giving
                // ".png") and a bare "png" reach PNG.
                string strExtension = Path.HasExtension(path)?Path.GetExtension(path):path;
                // Lower-casing makes the match case-insensitive, so "photo.JPG" yields JPEG.
                switch (strExtension.ToLower())
                {
                    case ("bmp"):
                    case (".bmp"):
                        return Texture.ImageFormat.BMP;
                    case ("png"):
                    case (".png"):
                        return Texture.ImageFormat.PNG;
                    case "dds":
                    case ".dds":
                        return Texture.ImageFormat.DDS;
                    case ("tagra"):
                    case (".tagra"):
                    case ("tga"):
                    case (".tga"):
                        return Texture.ImageFormat.TGA;
                    case ("jpeg"):
                    case (".jpeg"):
                    case ("jpg"):
                    case (".jpg"):
                        return Texture.ImageFormat.JPEG;
                    default:
                        return Texture.ImageFormat.UNKNOWN;
                }
            }
            catch
            {
                return Texture.ImageFormat.UNKNOWN;
            }
        }

    }
}
