/*
 * Resizes an Element to fit its localized title: the text width measured with the element's style,
 * plus its left and right margins, plus a border on each side. The width is raised to match a
 * visible, wider reference element, and capped at maxWidth when maxWidth is positive. Refresh runs
 * at Start, on every localized-title change while enabled, and from OnValidate or the context
 * menu. In play mode it refreshes the rect, and the container's too when refreshParent is set; in
 * the editor it refreshes only its own rect.
 */
using UnityEngine;

namespace ui.common
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Element))]
	public class TitleWidthChanger : MonoBehaviour
	{
		[SerializeField]
		float borders;
		[SerializeField]
		float maxWidth;
		
		[SerializeField]
		bool refreshParent;
		
		[SerializeField]
		Element alignReference;
		
		GUIContent content;
		Element holder;
		
		protected virtual void Awake()
		{
			holder = GetComponent<Element>();
			content = new GUIContent();
		}
		
		protected virtual void Start()
		{
			Refresh(holder.LocalazedText);
		}
		
		protected virtual void OnEnable()
		{
			// Fetches holder here too, in case Awake has not set it yet.
			if (holder == null)
			{
				holder = GetComponent<Element>();
			}
            holder.OnLocalizedTitleWasChanged += Refresh;
		}
		
		protected virtual void OnDisable()
		{
            holder.OnLocalizedTitleWasChanged -= Refresh;
		}
		
		protected virtual void Refresh(string text)
		{
			content.text = text;
			float width = holder.Style.CalcSize(content).x;
			width = width
						+ holder.margin.left
						+ holder.margin.right
						+ 2f * borders;
			
			float clampWidth = (alignReference != null // align reference exists
									&& alignReference.IsVisible() // visible
									&& alignReference.rect.width > width) // and bigger
				? alignReference.rect.width
				: width
			;
			// Example: text 80, margins 5 and 5, borders 4 gives 98. A visible reference 120 wide
			// raises this to 120, and maxWidth 100 then gives 100.
			float resultWidth = maxWidth > 0 ? Mathf.Min(clampWidth, maxWidth) : clampWidth;
			// An unchanged width returns early, which skips the rect and clipped-text refreshes.
			if (Mathf.Approximately(holder.positionAndSize.width, resultWidth))
			{
				return;
			}
			holder.positionAndSize.width = resultWidth;
			if (Application.isPlaying)
			{
				holder.refreshRect();
				if (refreshParent && holder.container != null)
				{
					holder.container.refreshRect();
				}
			}
			else
			{
				holder.refreshRectSelf();
			}
			
			// With clipping on, the visible text depends on the width, so it is recomputed after a
			// resize.
			if (holder.Style.clipping == TextClipping.Clip)
			{
				holder.RefreshVisibleText();
			}
		}
		
		[ContextMenu("Refresh")]
		protected virtual void OnValidate()
		{
			// There is nothing to measure until holder is set.
			if (holder == null)
			{
				return;
			}
			Refresh(holder.LocalazedText);
		}
	}
}
