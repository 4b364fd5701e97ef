/*
 * Virtualizes a vertical list: every item in the linked list has a logic object, but view
 * components exist only for items near the visible scroll window. Views are spawned from a pool of
 * the prefab and recycled when their item scrolls away or is filtered out. LinkList must run
 * before any view is needed, because it creates the pool. Update checks the scroll position every
 * 0.2 seconds and rebuilds only when the list is dirty or the scroll has moved at least one row
 * height. Items are stacked at a fixed elemHeight, and filtered items take no space.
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
/// Creates a list from objects with preloaded views
/// </summary>
public class ListViewBuilder<T, W> : MonoBehaviour where T: IViewLogic<W> where W: Component, IView
{
	[SerializeField]
	private iGUIElement container;
	[SerializeField]
	private iGUIScrollView scrollView;
	[SerializeField]
	private iGUIElement elementsContainer;
	[SerializeField]
	private W itemPrefab;
	
	/// <summary>
	/// LinkList stores the caller's list itself rather than a copy, so items added or removed by
	/// the caller are picked up on the next refresh.
	/// </summary>
	List<T> elements = new List<T>();
	Transform elementsContainerTransform;

	//list sizing
	[SerializeField]
	int startingPool = 10;
	[SerializeField]
	float elemHeight = 96;
	[SerializeField]
	float renderDistance = 192;

	const float checkScrollInterval = 0.2f;
	float scrollCurrentTime = 0;
	private float lastUpdatePosition = -1;

	bool listIsDirty;

	void Awake()
	{
		elementsContainerTransform = elementsContainer.transform;
	}

	
	public void LinkList(List<T> pElems)
	{
		elements = pElems;

		//create the pool of the selected prefab
		itemPrefab.gObject.CreatePool(startingPool);
	}

	public void SetDirty()
	{
		listIsDirty = true;
	}

	public void Clear()
	{
		foreach (var elem in elements)
		{
			RemoveView(elem);
		}
	}

	/// <summary>
	/// ForgetView runs before Recycle so this item no longer points at a view that the pool may
	/// hand to another item.
	/// </summary>
	public void RemoveView(T elem)
	{
		if (elem.view != null)
		{
			var w = elem.view;
			elem.ForgetView();
			w.gObject.Recycle();
		}
	}

	void CreateView(T marker)
	{
		//only create if none is created
		if (marker.view == null)
		{
			var obj = itemPrefab.gObject.Spawn();
			obj.transform.parent = elementsContainerTransform;
			var bannerComp = obj.GetComponent<W>();
			// A spawned view can be a reused pooled object, so its events are reset before it is
			// bound to the new item.
			bannerComp.ResetEvents();
			marker.SetView(bannerComp);
		}
	}

	void Update ()
	{
		if (!container.enabled)
			return;

		scrollCurrentTime -= Time.deltaTime;
		if (scrollCurrentTime <= 0)
		{
			scrollCurrentTime = checkScrollInterval;
			// With elemHeight 96 and the last refresh at y 300, a scroll to 350 (difference 50) is
			// skipped, while a scroll to 400 (difference 100) triggers a refresh.
			if (!listIsDirty && Math.Abs(lastUpdatePosition - scrollView.scrollPosition.y) < elemHeight)
				return;
			lastUpdatePosition = scrollView.scrollPosition.y;
			RefreshElementsVisibility();
			listIsDirty = false;
		}
	}

	public void RefreshElementsVisibility()
	{

		float PosY = scrollView.scrollPosition.y;
		// The window is widened by renderDistance on both sides. Scrolled to 500 with a 400-high
		// view, items overlapping 308 to 1092 keep views.
		float PosYmin = PosY - renderDistance;
		float PosYmax = PosY + scrollView.rect.height + renderDistance;

		float totalHeight = 0;

		float startH = 0;
		float endH = 0;

		foreach (var elem in elements)
		{
			if (elem.isFiltered)
			{
				RemoveView(elem);
			}
			else
			{

				totalHeight += elemHeight;

				startH = endH;
				endH += elemHeight;

				// With that window, the first item (0 to 96) loses its view because it ends before
				// 308, and the fifth item (384 to 480) gets one.
				if (endH < PosYmin || startH > PosYmax)
				{
					RemoveView(elem);
					continue;
				}
				else
				{
					CreateView(elem);
					elem.view.SetY(startH);
				}
			}
		}

		// The scroll area equals the unfiltered item count times elemHeight, so the scroll range
		// covers all items, including those without views.
		scrollView.areaHeight = totalHeight;
		(scrollView as iGUIElement).refreshRect();
	}


}
