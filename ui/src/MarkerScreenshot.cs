/*
 * Takes a screenshot through ScreenshotMaker and passes it to a callback. When the GUI rectangle
 * has a positive size, a coroutine on the MarkerScreenshot singleton waits for the end of the
 * frame and copies that screen region into the texture before calling back. With no rectangle, or
 * with a null screenshot, the callback gets the screenshot unchanged at once.
 */
using UnityEngine;
using System.Collections;
using aux;
using System;

public class MarkerScreenshot : MonoBehaviour {
    #region PublicStuff
    public static void Take(Action<Texture2D> callback, Rect guiRect) {
        Singleton<ScreenshotMaker>.Instance.ReadPixelsAsync(
            screenshot => HandleScreenShotCreated(screenshot, guiRect, callback)
        );
    }

    public static void Take(Action<Texture2D> callback) {
        // An empty Rect has zero width and height, so no region is copied.
        Take(callback, new Rect());
    }
    #endregion

    #region PrivateMethods
    private static void HandleScreenShotCreated(Texture2D screenshot, Rect guiRect, Action<Texture2D> callback) {
        Action waitEndOfFrame = () => {
            if (callback != null) callback(screenshot);
        };

        if (screenshot != null && guiRect.width > 0 && guiRect.height > 0) {
            Singleton<MarkerScreenshot>.Instance.StartCoroutine(BakeRect(screenshot, guiRect, waitEndOfFrame));
        } else {
            waitEndOfFrame();
        }
    }

    public static Rect IntersectWithScreen(Rect rect) {
        Rect screen = new Rect(0, 0, Screen.width, Screen.height);
        return Intersect(rect, screen);
    }

    public static Rect Intersect(Rect rect, Rect borders) {
        Rect result = new Rect(rect);
        result.max = new Vector2(Mathf.Min(rect.max.x, borders.max.x), Mathf.Min(rect.max.y, borders.max.y));
        result.min = new Vector2(Mathf.Max(rect.min.x, borders.min.x), Mathf.Max(rect.min.y, borders.min.y));
        // Each edge is clamped to borders. If the two rectangles do not overlap, the result can
        // have zero or negative size, and BakeRect checks for that.
        return result;
    }

    public static IEnumerator BakeRect(Texture2D texture, Rect rect, Action onFinish = null) {
        yield return new WaitForEndOfFrame();
        // In forced VR mode it waits for one more frame end before reading pixels.
        if (VRManager.VRForced) {
            yield return new WaitForEndOfFrame();
        }

        if (texture != null) {
            // GUI y counts from the top and ReadPixels from the bottom. A rect 100 high at y 50 on
            // a 1080 screen moves to y 930.
            rect.y = Screen.height - rect.y - rect.height;
            rect = IntersectWithScreen(rect);
            if (rect.width > 0 && rect.height > 0) {
                int rounded_width = Mathf.RoundToInt(rect.width);
                int rounded_height = Mathf.RoundToInt(rect.height);

                // When the region matches the texture size, pixels are read straight into it.
                // Otherwise they pass through a temporary RGB24 texture and are written at the
                // region's own offset.
                if (rounded_width == texture.width && rounded_height == texture.height) {
                    texture.ReadPixels(rect, 0, 0);
                    texture.Apply();
                } else {
                    Texture2D img = new Texture2D(rounded_width, rounded_height, TextureFormat.RGB24, false);
                    img.ReadPixels(rect, 0, 0);
                    texture.SetPixels(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), rounded_width, rounded_height, img.GetPixels());
                    texture.Apply();
                    Destroy(img);
                }
            }
        } else {
            Debug.LogWarning("Texture was null");
        }

        if (onFinish != null) onFinish();
    }
    #endregion
}
