/*
 * Asks the shared webcam photo component to take a picture when at least one camera device exists,
 * and otherwise reports failure with a null texture at once.
 */
using System;

using aux;
using ui.screens;
using UnityEngine;

public class PhotoTaker : MonoBehaviour
{
    public void BeginInvoke(Action<bool, Texture2D> onFinish)
    {
        if (HasCamera())
        {
            Singleton<WebCameraPhotoTaker>.Instance.Open(onFinish);
        }
        else
        {
            onFinish(false, null);
        }
    }

    public static bool HasCamera()
    {
        WebCamDevice[] devices = WebCamTexture.devices;

        return devices.Length > 0;
    }
}
