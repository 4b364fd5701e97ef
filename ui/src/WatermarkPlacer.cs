/*
 * Draws a watermark texture over the rendered frame. Watermark checks that its placer, material
 * and texture exist and initializes the placer before asking it to show or hide the mark.
 * WatermarkPlacerHelper draws the texture as a single quad in pixel coordinates, centered
 * horizontally near the bottom of the 3D camera's view.
 */
using UnityEngine;
using aux;

public class Watermark : MonoBehaviour
{
	public WatermarkPlacerImpl watermarkPlacer;
	public Material watermarkMaterial;

	public void RemoveWatermark()
	{
		watermarkPlacer.PlaceWatermark(false);
	}

	public void PlaceWatermark(Texture2D texture)
    {
        if(!Init(texture)) {
            DebugConsole.LogError(string.Format("Could not init watermark"));
            return;
        }
        
        watermarkPlacer.PlaceWatermark(true);
    }

    private bool Init(Texture2D watermarkTexture)
    {
        // The placer's own Init runs only when all three references are set; a false result logs
        // an error and leaves the watermark unplaced.
        return watermarkPlacer != null && watermarkMaterial != null && watermarkTexture != null && watermarkPlacer.Init(watermarkTexture, watermarkMaterial);
    }
}

public class WatermarkPlacerHelper
{
    public static void PlaceWaterMark(Texture2D watermark, Material mat)
	{
        if(watermark == null || mat == null) {
            return;
        }

		GL.PushMatrix();
		GL.LoadPixelMatrix();
		
		mat.mainTexture = watermark;
        mat.color = Color.white;
		mat.SetPass(0);

        Vector2 position;
        // Example: a 1920-pixel camera and a 400-pixel texture put the left edge at x 760. y sits
        // 16 pixels above the bottom, or 300 under a VR flag.
        position.x = (UnityHelpers.Camera3d.pixelWidth - watermark.width) / 2f;
        position.y = 16;
        if(VRManager.VRForced) {
            position.y = 16 + 284;
        }
        Vector2 size = new Vector2(watermark.width, watermark.height);
		
		GL.Begin(GL.QUADS);
		
		GL.TexCoord2(0, 0);
		GL.Vertex3(position.x, position.y, 0);
		
		GL.TexCoord2(0, 1);
		GL.Vertex3(position.x, position.y + size.y, 0);
		
		GL.TexCoord2(1, 1);
		GL.Vertex3(position.x + size.x, position.y + size.y, 0);
		
		GL.TexCoord2(1, 0);
		GL.Vertex3(position.x + size.x, position.y, 0);
		
		GL.End();
		
		GL.PopMatrix();
	}
}
