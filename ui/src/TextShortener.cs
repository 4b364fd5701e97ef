using UnityEngine;

/// <summary>
/// Fits a label's text into a width: the number of leading characters that, followed by the
/// shortening sign (for example "..."), still fit. Used by WidthByLabel.
/// </summary>
public static class TextShortener
{
	/// <summary>
	/// Count of characters of fullText that fit in width together with shortSign, or
	/// fullText.Length when the whole text fits. content is reused for the measures.
	/// </summary>
	public static int EstimateVisibleSignsCount(GUIContent content, string fullText, float width, string shortSign, GUIStyle style)
	{
		if (string.IsNullOrEmpty(fullText))
			return 0;
		if (content == null)
			content = new GUIContent();
		if (style == null)
			return fullText.Length;

		content.text = fullText;
		if (style.CalcSize(content).x <= width)
			return fullText.Length;

		// Binary search for the longest prefix that fits with the sign.
		int lo = 0, hi = fullText.Length - 1;
		while (lo < hi)
		{
			int mid = (lo + hi + 1) / 2;
			content.text = fullText.Substring(0, mid) + shortSign;
			if (style.CalcSize(content).x <= width)
				lo = mid;
			else
				hi = mid - 1;
		}
		return lo;
	}
}
