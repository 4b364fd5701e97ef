/*
 * Virtualizes a vertical list like the earlier builder, but each view model spawns and releases
 * its own view through Repaint and Release. It adds padding at both ends, spacing between items
 * and an IsActive switch that must be on for any update. The prefab pool is created in Start,
 * where the render margin is also derived from extraRowsCount rows. A dirty flag makes the next
 * active frame rebuild at once instead of waiting for the scroll timer.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using aux;
using iGUI;
using amazon.lib;
using services;
using vim;

/// <summary>
/// Creates a list from objects with preloaded views - REFACTORED
/// </summary>
public class ListViewBuilder2<M, V> : MonoBehaviour where M: IViewModel5<V> where V : Component, IView5
{
	[NonSerialized]
	bool isEnabled;
	/// <summary>
	/// Turning the list on marks it dirty, so it rebuilds on the next frame.
	/// </summary>
	public bool IsActive
	{
		get { return isEnabled; }
		set {
			isEnabled = value;
			if (isEnabled)
				SetDirty();
		}
	}

	[SerializeField]
	iGUIElement container;
	[SerializeField]
	iGUIScrollView scrollView;
	[SerializeField]
	Transform elementsContainerTransform;

	List<M> elements = new List<M>();

	//list sizing
	[SerializeField]
	protected V itemPrefab;
	[SerializeField]
	protected int startingPool = 10;
	[SerializeField]
	protected int extraRowsCount = 2;

	[SerializeField]
	protected float updateInterval = 0.2f;
	[SerializeField]
	protected float elemHeight = 48;
	[SerializeField]
	bool listIsDirty;

	//Spacing for important elements of the list
	[SerializeField]
	protected int top = 0;
	[SerializeField]
	protected int bottom = 0;
	[SerializeField]
	protected int spacing = 0;

	float scrollCurrentTime = 0;
	const float checkScrollInterval = 0.2f;
	float lastUpdatePosition = -1;
	float renderDistance = 100f;

	protected virtual void Start()
	{
		//create the pool of the selected prefab
		itemPrefab.gameObject.CreatePool(startingPool);
		// For example, 2 extra rows of 48 give a margin of 96 beyond each edge of the view.
		renderDistance = extraRowsCount * elemHeight;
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

	public void Clear()
	{
		foreach (var elem in elements)
		{
			elem.Release();
		}
	}

	void Update()
	{
		if (!isEnabled)
			return;

		if (!container.enabled)
			return;

		scrollCurrentTime -= Time.deltaTime;
		// A dirty list bypasses the 0.2 second timer and the one-row movement check.
		if (listIsDirty || scrollCurrentTime <= 0)
		{
			scrollCurrentTime = checkScrollInterval;
			if (!listIsDirty && Math.Abs(lastUpdatePosition - scrollView.scrollPosition.y) < elemHeight)
				return;
			lastUpdatePosition = scrollView.scrollPosition.y;
			RefreshElementsVisibility();
		}
	}

	void RefreshElementsVisibility()
	{

		float PosY = scrollView.scrollPosition.y;
		float PosYmin = PosY - renderDistance;
		float PosYmax = PosY + scrollView.rect.height + renderDistance;

		// Layout starts at the bottom value, so the first item is offset by it; the top value is
		// added after the last item. With bottom 8, spacing 4 and elemHeight 48, three items start
		// at 8, 60 and 112, ending at 160.
		float totalHeight = bottom;

		float startH = 0;
		float endH = 0;

		bool isFirst = true;

		foreach (var elem in elements)
		{
			if (elem.isFiltered)
			{
				elem.Release();
			}
			else
			{
				if (!isFirst)
					totalHeight += spacing;

				startH = totalHeight;
				endH = totalHeight + elemHeight;

				// Items outside the widened window release their views; their height still counts
				// toward the layout.
				if (endH < PosYmin || startH > PosYmax)
				{
					elem.Release();
				}
				else
				{
					elem.Repaint(itemPrefab, elementsContainerTransform, startH);
				}
				totalHeight = endH;
				isFirst = false;
			}
		}


		var h = totalHeight + top;
		scrollView.areaHeight = h;

		scrollView.refreshRect();
		listIsDirty = false;
	}
}
