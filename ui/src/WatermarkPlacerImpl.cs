/*
 * Draws a watermark after the attached camera renders, once the texture and material are set and
 * placeWatermark is on. Init supplies both and unlocks PlaceWatermark, and OnPostRender checks all
 * three every frame before drawing.
 */
using UnityEngine;

public class WatermarkPlacerImpl : MonoBehaviour
{
	public Texture2D watermark;
	public Material material;
	public bool placeWatermark;
	private bool inited;

	/// <summary>
	/// Calls made before a successful Init are ignored and do not switch drawing on.
	/// </summary>
	public void PlaceWatermark(bool state)
	{
		if (!this.inited)
		{
			return;
		}
		this.placeWatermark = state;
	}

	public bool Init(Texture2D watermark, Material material)
	{
		// Either null input leaves the previous fields and the inited flag unchanged.
		if (watermark == null)
		{
			return false;
		}
		if (material == null)
		{
			return false;
		}
		this.material = material;
		this.watermark = watermark;
		this.inited = true;
		return true;
	}

	private void OnPostRender()
	{
		if (this.NeedToPlaceWatermark())
		{
			WatermarkPlacerHelper.PlaceWaterMark(this.watermark, this.material);
		}
	}

	private bool NeedToPlaceWatermark()
	{
		// Unity's object bool test also fails for destroyed assets; placeWatermark and the public
		// fields set in the inspector enable drawing even without Init.
		return this.placeWatermark && this.watermark && this.material;
	}
}
