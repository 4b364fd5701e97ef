/*
 * Moves the 3D camera to a listed item without changing its orientation: objects are framed from
 * six radii back along the view direction, and rooms from the configured camera height.
 */
using aux;

using UnityEngine;

public class LayerItemTeleporter
{
    public static void Teleport(ItemElement item)
    {
        var itempos = item.ObjectLink.pos;
        var forward = UnityHelpers.Camera3d.transform.forward;
        var up = UnityHelpers.Camera3d.transform.up;
        var cameraPos = itempos;

        if (!item.IsRoom)
        {
            cameraPos = itempos - item.ObjectLink.getRadius() * forward * 6.0f;
        }
        else
        {
            cameraPos.y = itempos.y + Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;
        }

        UnityHelpers.SetCameraTransformation(cameraPos, forward, up, false);
    }
}
