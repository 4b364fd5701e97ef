/*
 * Places the zoom-in and zoom-out elements on either side of the centred fit element. The layout
 * is recalculated only on frames where the fit element's width or this container's width differs
 * from the last seen value.
 */
using UnityEngine;
using ui.common;

[ExecuteInEditMode]
public class ZoomPanelLayout : MonoBehaviour 
{
	[SerializeField]
	[HideInInspector]
	iGUI.iGUIElement contaner;
	
	public Element zoomIn;
	public Element fit;
	public Element zoomOut;
	
	float lastSelfWidth;
	float lastFitWidth;

	void Awake()
	{
		contaner = GetComponent<iGUI.iGUIElement>();
	}
	
	void Update()
	{
		if (fit.rect.width != lastFitWidth || lastSelfWidth != contaner.rect.width)
		{
			lastFitWidth = fit.rect.width;
			lastSelfWidth = contaner.rect.width;
			Refresh();
		}
	}
	
	void Refresh()
	{
		var selfWidth = contaner.rect.width;
		var fitWidth = fit.rect.width;
		var fitRightOffset = 9f;
		// Each zoom element is taken as 48 wide. Example: self 300 and fit 100 give 100 - 48 - 9 =
		// 43, so zoomIn sits at x 43 and zoomOut at 300 - 43 - 48 = 209.
		var offset = (selfWidth - fitWidth) / 2 - 48 - fitRightOffset;
		if (offset < 2) 
		{
			offset = 2;
		}
		
		zoomIn.setX(offset);
		zoomOut.setX(selfWidth - offset - 48);
	}
}
