using UnityEngine;

/// <summary>
/// Tone mapping image effect on the 3D camera; SceneBuilder2 enables it when the ToneMapping
/// setting is on. Maps the HDR image through the tonemapper shader with exposure dK
/// (ScreenshotMaker sets dK to 1 while it renders and restores it after).
/// Written from its callers (SceneBuilder2.RenderAndUpdate.cs, ScreenshotMaker.cs); the class is not in the tree.
/// </summary>
[RequireComponent(typeof(Camera))]
public class ToneMapping : MonoBehaviour
{
    public Shader tonemapper;
    public float dK = 1f;

    private Material material;

    void OnDisable()
    {
        if (material != null)
        {
            Destroy(material);
            material = null;
        }
    }

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (tonemapper == null)
        {
            Graphics.Blit(source, destination);
            return;
        }
        if (material == null)
            material = new Material(tonemapper);
        material.SetFloat("_ExposureAdjustment", dK);
        Graphics.Blit(source, destination, material);
    }
}
