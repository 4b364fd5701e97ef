/*
 * Sizes a container to fit a label's text plus a border on each side, and can cap that width and
 * cut the text with a trailing "..." so it fits. Refresh stores the full text and calls
 * RefreshWidth, which measures the text with the label's style. The cut is worked out from the
 * container's width, so setWidth has to run before CalculateShortenedText. FullLabelText keeps the
 * uncut text, so GetFullText still returns it after shortening.
 */
using UnityEngine;
using iGUI;

[ExecuteInEditMode]
public class WidthByLabel : MonoBehaviour 
{
	[SerializeField]
	iGUILabel label;
	/// <summary>
	/// Zero or less means no cap on the width.
	/// </summary>
	int maxWidth;
	string FullLabelText { get; set; }
	
	[SerializeField]
	iGUIElement container;
	[SerializeField]
	float border = 9;
	
	GUIContent content;
	GUIContent shortenedContent;
	string shortSign = "...";
	
	GUIStyle currentStyle;
	
	[SerializeField]
	bool update;

	void Awake()
	{
		if (label == null)
		{
			label = GetComponentInChildren<iGUILabel>();
		}
		if (container == null)
		{
			container = GetComponent<iGUIElement>();
		}
		content = new GUIContent();
		shortenedContent = new GUIContent();
		currentStyle = label.style;
	}
	
	public void Refresh(string text, int maxWidth = 0)
	{
		this.maxWidth = maxWidth;
		label.label.text = text;
		FullLabelText = text;
		
		RefreshWidth();
	}
	
	public void RefreshWidth()
	{
		content.text = FullLabelText;
		Vector2 size = label.style.CalcSize(content);
		
		// Example: text measuring 100 with border 9 gives 118; with maxWidth 80 the container gets
		// 80 and the text is shortened.
		float toSetWidth = size.x + border * 2;
		if (maxWidth > 0)
		{
			container.setWidth(Mathf.Min(toSetWidth, maxWidth));
			if (toSetWidth > maxWidth)
			{
                label.label.text = CalculateShortenedText();
			}
		}
		else
		{
			container.setWidth(toSetWidth);
		}
	}
	
	public string GetFullText()
	{
		return FullLabelText;
	}
	
	string CalculateShortenedText()
	{
		if (string.IsNullOrEmpty(FullLabelText))
		{
			return string.Empty;
		}
		// The room left for text is the container's unscaled width minus both borders.
		var signsCount = TextShortener.EstimateVisibleSignsCount(shortenedContent, FullLabelText, container.getAbsoluteRectNonScaled().width - border * 2, shortSign, currentStyle);
        return signsCount >= FullLabelText.Length 
                    ? FullLabelText
                    :FullLabelText.Substring(0, signsCount) + shortSign;
	}
}
