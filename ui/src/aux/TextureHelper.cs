using System;
using UnityEngine;

namespace aux
{
    public static class TextureHelper
    {
        /// <summary>
        /// Create an issue with an image that has a bounding box not greater than 1024 x 768
        /// </summary>
        public const int IssueImgMaxWidth = 1024, IssueImgMaxHeight = 768;

        /// <summary>
        /// Needs a readable source for GetPixelBilinear. The result has no mipmaps and uses the
        /// source format.
        /// </summary>
        public static Texture2D Resize(Texture2D src, int targetWidth, int targetHeight)
        {
            if (src == null)
                return null;

            // Reduces to 1/targetWidth. For a target width of 4, columns sample u = 0, 0.25, 0.5,
            // 0.75.
            float incX = (1.0f / src.width) * ((float)src.width / targetWidth);
            float incY = (1.0f / src.height) * ((float)src.height / targetHeight);
            Color[] px = new Color[targetWidth * targetHeight];
            for (int i = 0; i < px.Length; ++i)
            {
                px[i] = src.GetPixelBilinear(incX * ((float)i % targetWidth), incY * (Mathf.Floor((float)i / targetWidth)));
            }

            Texture2D result = new Texture2D(targetWidth, targetHeight, src.format, false);
            result.SetPixels(px);
            result.Apply(false);

            return result;
        }
        /// <summary>
        /// keep aspect + crop. enlarge and chop overflow
        /// </summary>
        /// <param name="src"></param>
        /// <param name="targetWidth"></param>
        /// <param name="targetHeight"></param>
        /// <returns></returns>
        public static Texture2D CropAndResize(this Texture2D src, int targetWidth, int targetHeight)
        {
            Texture2D result;
            // Aspects within 0.1 of each other are simply stretched to the target size.
            float originAspect = (float)src.width / src.height;
            float targetAspect = (float)targetWidth / targetHeight;
            // video thumbnail size 128x80 aspect 1.6, support thumbnail size is 256x128 aspect 2.0
            if (Mathf.Abs(originAspect - targetAspect) > 0.1f)
            {
                int need_width;
                int need_height;
                // For example, 1280x720 (1.78) to 128x80 (1.6): height 80, width ceil(80 * 1.78) =
                // 143.
                if (originAspect > targetAspect)
                {
                    need_height = targetHeight;
                    need_width = Mathf.CeilToInt(targetHeight * originAspect);
                }
                else
                {
                    need_width = targetWidth;
                    need_height = Mathf.CeilToInt(targetWidth / originAspect);
                }

                Texture2D tempTexture = Resize(src, need_width, need_height);

                //crop image
                int cropX = Mathf.FloorToInt((need_width - targetWidth) / 2f);
                // Centred crop. With 143 -> 128, 7 columns are cut on the left and 8 on the right.
                // The rows are counted from the bottom, so an odd extra row goes from the top.
                int cropY = Mathf.FloorToInt((need_height - targetHeight) / 2f);
                var cropPx = tempTexture.GetPixels(cropX, cropY, targetWidth, targetHeight);
                UnityEngine.Object.Destroy(tempTexture);

                result = new Texture2D(targetWidth, targetHeight, src.format, false);
                result.SetPixels(cropPx);
                result.Apply(false);
            }
            else
            {
                result = Resize(src, targetWidth, targetHeight);
            }

            return result;
        }
        /// <summary>
        /// Fits the image within the issue bounds, for example to attach it to an issue.
        /// </summary>
        public static Texture2D Scale2FitIfLargerForIssue(this Texture2D srcTexture)
        {
            return Scale2FitIfLarger(srcTexture, IssueImgMaxWidth, IssueImgMaxHeight);
        }
        /// <summary>
        /// Create an issue with an image that has a bounding box not greater than 1024 x 768
        /// </summary>
        public static Texture2D Scale2FitIfLarger(this Texture2D srcTexture, int targetWidth, int targetHeight, bool destroyOtherTexture = true)
        {
            // Scales only when a side exceeds the box. By default the source is destroyed, and the
            // caller must use only the result.
            if (srcTexture.width > targetWidth || srcTexture.height > targetHeight)
            {
                Texture2D result = Scale2Fit(srcTexture, targetWidth, targetHeight);
                Debug.LogWarning("Scale2FitIfLarger: " + srcTexture.width + "x" + srcTexture.height + " -> " + result.width + "x" + result.height);
                // Guards against destroying a texture that is also being returned.
                if (destroyOtherTexture && !object.ReferenceEquals(result, srcTexture))
                {
                    UnityEngine.Object.Destroy(srcTexture);
                }
                return result;
            }

            Debug.LogWarning("Scale2FitIfLarger: no need to resize " + srcTexture.width + "x" + srcTexture.height);
            return srcTexture;
        }

        /// <summary>
        /// resize and keep aspect
        /// </summary>
        /// <param name="texture"></param>
        /// <param name="width"> max width</param>
        /// <param name="height"> max height</param>
        /// <returns></returns>
        public static Texture2D Scale2Fit(Texture2D texture, int width, int height)
        {//изображение может быть больше заданных размеров
            int picHeight = texture.height;
            int picWidth = texture.width;
            // An exact size match returns the same instance and no copy.
            if (picHeight == height && picWidth == width)
                return texture;

            int scaledHeight, scaledWidth;

            GetFitSize(picWidth, picHeight, width, height, out scaledWidth, out scaledHeight);
            return Resize(texture, scaledWidth, scaledHeight);
        }

        /// <summary>
        /// For example, 2000x1000 into 1024x768: the aspect 2 &gt;= 1.33 gives width 1024 and
        /// height 1024*1000/2000 = 512. The derived side is truncated.
        /// </summary>
        public static void GetFitSize(int srcWidth, int srcHeight, int fitWidth, int fitHeight, out int scaledWidth, out int scaledHeight)
        {
            float targetAspect = (float)fitWidth / fitHeight;
            float textureAspect = (float)srcWidth / srcHeight;
            if (textureAspect >= targetAspect)
            {
                scaledWidth = fitWidth;
                scaledHeight = (int)((fitWidth * srcHeight) / (float)srcWidth);
            }
            else
            {
                scaledHeight = fitHeight;
                scaledWidth = (int)((fitHeight * srcWidth) / (float)srcHeight);
            }
        }

        /// <param name="src"></param>
        /// <param name="targetWidth">set max size</param>
        /// <param name="targetHeight"> set max size</param>
        /// <param name="saveAspect">Option to save texture aspect. If enable, one of the size will be less then max</param>
        /// <returns></returns>
        public static Texture2D Resize(Texture2D src, int targetWidth, int targetHeight, bool saveAspect)
        {
            if (src == null)
                return null;

            // Images taller than the box aspect keep targetHeight and the others keep targetWidth; the other
            // side is floored. For example, 600x800 at 300x300 gives width floor(300 / 1.333) =
            // 225.
            if (saveAspect)
            {
                float AspectTargetHeight = (float)src.height / src.width;

                if (AspectTargetHeight > (float)targetHeight / targetWidth)
                {
                    targetWidth = Mathf.FloorToInt(targetHeight / AspectTargetHeight);
                }
                else
                {
                    targetHeight = Mathf.FloorToInt(targetWidth * AspectTargetHeight);
                }
            }
            return Resize(src, targetWidth, targetHeight);
        }
    }
}
