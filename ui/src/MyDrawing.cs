using UnityEngine;

/// <summary>
/// Soft round brush strokes painted into a texture (pixel coordinates): PaintLine blends a colour
/// along a segment, Eraze brings back the source texture's pixels there. The brush fades out
/// towards its radius, the faster the harder it is; NumSamples sub-samples each pixel to smooth
/// the edge.
/// </summary>
public static class MyDrawing
{
	public enum Samples
	{
		None = 1,
		Samples2 = 2,
		Samples4 = 4,
		Samples8 = 8
	}

	public static Samples NumSamples = Samples.Samples4;

	public static void PaintLine(Vector2 from, Vector2 to, float rad, Color color, float hardness, Texture2D texture)
	{
		Stroke(from, to, rad, hardness, texture, (x, y, alpha) =>
			texture.SetPixel(x, y, Color.Lerp(texture.GetPixel(x, y), color, alpha * color.a)));
	}

	public static void Eraze(Vector2 from, Vector2 to, float rad, float hardness, Texture2D texture, Texture2D source)
	{
		Stroke(from, to, rad, hardness, texture, (x, y, alpha) =>
			texture.SetPixel(x, y, Color.Lerp(texture.GetPixel(x, y), source.GetPixel(x, y), alpha)));
	}

	private static void Stroke(Vector2 from, Vector2 to, float rad, float hardness, Texture2D texture, System.Action<int, int, float> blend)
	{
		if (texture == null || rad <= 0)
			return;
		int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(from.x, to.x) - rad));
		int maxX = Mathf.Min(texture.width - 1, Mathf.CeilToInt(Mathf.Max(from.x, to.x) + rad));
		int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(from.y, to.y) - rad));
		int maxY = Mathf.Min(texture.height - 1, Mathf.CeilToInt(Mathf.Max(from.y, to.y) + rad));
		int samples = (int)NumSamples;
		float step = 1f / samples;
		for (int y = minY; y <= maxY; y++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				float sum = 0;
				for (int sy = 0; sy < samples; sy++)
					for (int sx = 0; sx < samples; sx++)
						sum += Strength(new Vector2(x + (sx + 0.5f) * step, y + (sy + 0.5f) * step), from, to, rad, hardness);
				float alpha = sum / (samples * samples);
				if (alpha > 0)
					blend(x, y, alpha);
			}
		}
	}

	/// <summary>
	/// 1 at the stroke's middle line, falling to 0 at the radius.
	/// </summary>
	private static float Strength(Vector2 point, Vector2 from, Vector2 to, float rad, float hardness)
	{
		Vector2 d = to - from;
		float k = d.sqrMagnitude > 0 ? Mathf.Clamp01(Vector2.Dot(point - from, d) / d.sqrMagnitude) : 0;
		float distance = (point - (from + d * k)).magnitude;
		if (distance >= rad)
			return 0;
		return Mathf.Clamp01((1f - distance / rad) * Mathf.Max(1f, hardness));
	}
}
