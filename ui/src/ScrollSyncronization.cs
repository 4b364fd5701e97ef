/*
 * Keeps this scroll view in step with a reference scroll view. Each frame its area height is set
 * to the reference height minus deltaHeight, and the vertical scroll position is copied in
 * whichever direction moved. Enabling or disabling the reference mirrors onto this view. With no
 * reference set the component disables itself in Awake.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIScrollView))]
public class ScrollSyncronization : MonoBehaviour
{
	private iGUIScrollView holder;
	public iGUIScrollView reference;
	public float deltaHeight;

	public GUIStyle scrollBackground;
	public GUIStyle scrollThumble;

	private Vector2 oldScrollPosition;

	private void Awake()
	{
		holder = GetComponent<iGUIScrollView>();
		enabled = reference != null;

		oldScrollPosition = holder.scrollPosition;

		if (reference != null)
			reference.enableCallback += OnEnableCallback;
	}

	private void OnEnableCallback(iGUIElement element)
	{
		holder.setEnabled(element.enabled);
		reference.refreshRect();
	}

	private void OnDestroy()
	{
		if (reference != null)
			reference.enableCallback -= OnEnableCallback;
	}

	private void Update()
	{
		if (!reference.enabled)
			return;

		if (!Mathf.Approximately(reference.areaHeight, holder.areaHeight + deltaHeight))
		{
			holder.setAreaHeight(reference.areaHeight - deltaHeight);
			holder.refreshRect();
		}

		// If this view scrolled since the last frame it drives the reference; otherwise it follows
		// the reference, so a scroll on either side reaches the other.
		if (oldScrollPosition != holder.scrollPosition)
			reference.setVerticalScrollPosition(holder.scrollPosition.y);
		else
			holder.setVerticalScrollPosition(reference.scrollPosition.y);

		oldScrollPosition = holder.scrollPosition;
	}
}
