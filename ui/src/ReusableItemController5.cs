/*
 * Update counts down updateInterval and calls RefreshElementsVisibility when the list is dirty or
 * the scroll position has moved by at least 0.0001. RefreshElementsVisibility walks the unfiltered
 * models in order, giving each row the y offset index × elemHeight. It then sets the content
 * height to the total of those rows. LinkList, IsActive = true and FocusOnElement only mark the
 * list dirty, so the rebuild waits for the next Update. Nothing is rebuilt while the list is
 * inactive or has no scroll view.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Virtualised uGUI list: only the rows of unfiltered models inside the viewport plus a margin of
/// extraRowsCount rows get views (spawned from itemPrefab into the scroll view's content), the
/// others are released. Rebuilt when dirty, or at most every updateInterval when the scroll moved.
/// </summary>
public class ReusableItemController5<M, V> : MonoBehaviour, IReusableItemController<M>
	where M : IViewModel5<V>
	where V : Component, IView5
{
	[SerializeField]
	protected ScrollRect scrollView;
	[SerializeField]
	protected V itemPrefab;
	[SerializeField]
	protected int startingPool = 10;
	[SerializeField]
	protected int extraRowsCount = 2;
	[SerializeField]
	protected float updateInterval = 0.2f;
	[SerializeField]
	protected float elemHeight = 48f;

	[NonSerialized]
	protected List<M> elements = new List<M>();

	[NonSerialized]
	private bool isEnabled;
	private bool listIsDirty;
	private float scrollCurrentTime;
	/// <summary>
	/// -1 lies outside the 0–1 range of verticalNormalizedPosition, so the first timed check never
	/// finds the position unchanged.
	/// </summary>
	private float lastUpdatePosition = -1f;

	public bool IsActive
	{
		get { return isEnabled; }
		set
		{
			isEnabled = value;
			if (isEnabled)
				SetDirty();
		}
	}

	protected virtual void Start()
	{
		if (itemPrefab != null)
			itemPrefab.gameObject.CreatePool(startingPool);
	}

	public void LinkList(List<M> pElems)
	{
		elements = pElems;
		SetDirty();
	}

	public void SetDirty()
	{
		listIsDirty = true;
	}

	public void Release()
	{
		foreach (var elem in elements)
			elem.Release();
	}

	/// <summary>
	/// Counts only unfiltered models, as these are the rows that RefreshElementsVisibility lays
	/// out; for example, 5 unfiltered rows × 48 = 240.
	/// </summary>
	public float GetContentHeight()
	{
		int count = 0;
		foreach (var elem in elements)
			if (!elem.isFiltered)
				count++;
		return count * elemHeight;
	}

	public float GetHeightForXElements(int count)
	{
		return count * elemHeight;
	}

	public float GetBottomOffset()
	{
		return scrollView.BottomOffset();
	}

	public void SetBottomOffset(float offset)
	{
		// Refreshes first so that the content height matches the current models before the offset
		// is applied.
		RefreshElementsVisibility();
		scrollView.SetBottomOffset(offset);
	}

	/// <summary>
	/// Scrolls just enough to show the model's row.
	/// </summary>
	public void FocusOnElement(M model)
	{
		int index = 0;
		foreach (var elem in elements)
		{
			if (elem.isFiltered)
				continue;
			if (ReferenceEquals(elem, model))
			{
				RefreshElementsVisibility();
				float min = scrollView.TopOffset();
				float height = ((RectTransform)scrollView.transform).rect.height;
				// For example, index 3 with elemHeight 48 spans 144–192. With a top offset of 100
				// and a 120-high viewport the row already shows (144 ≥ 100 and 192 ≤ 220), but
				// with a top offset of 200 the list scrolls up to 144.
				float elemMin = index * elemHeight;
				float elemMax = elemMin + elemHeight;
				if (elemMin < min)
					scrollView.SetTopOffset(elemMin);
				else if (elemMax > min + height)
					scrollView.SetTopOffset(elemMax - height);
				SetDirty();
				return;
			}
			index++;
		}
	}

	protected virtual void Update()
	{
		if (!isEnabled || scrollView == null)
			return;

		scrollCurrentTime -= Time.deltaTime;
		if (listIsDirty || scrollCurrentTime <= 0)
		{
			scrollCurrentTime = updateInterval;
			float position = scrollView.verticalNormalizedPosition;
			// The timer has already been reset, so an unchanged position is checked again only
			// after another full interval.
			if (!listIsDirty && Math.Abs(lastUpdatePosition - position) < 0.0001f)
				return;
			lastUpdatePosition = position;
			RefreshElementsVisibility();
		}
	}

	private void RefreshElementsVisibility()
	{
		var content = scrollView.content;
		float renderDistance = extraRowsCount * elemHeight;
		float minY = scrollView.TopOffset() - renderDistance;
		// With the default 2 extra rows of 48, the margin is 96: at top offset 500 and a 300-high
		// viewport, rows overlapping 404–896 are painted.
		float maxY = scrollView.TopOffset() + ((RectTransform)scrollView.transform).rect.height + renderDistance;

		float y = 0;
		foreach (var elem in elements)
		{
			if (elem.isFiltered)
			{
				elem.Release();
				continue;
			}
			// A row is released only when it lies entirely outside the margin. Filtered models are
			// skipped earlier and take no y space.
			if (y + elemHeight < minY || y > maxY)
				elem.Release();
			else
				elem.Repaint(itemPrefab, content, y);
			y += elemHeight;
		}
		// Leaves the content height equal to GetContentHeight.
		content.sizeDelta = new Vector2(content.sizeDelta.x, y);
		listIsDirty = false;
	}
}
