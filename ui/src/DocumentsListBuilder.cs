/*
 * Shows a DocumentNode tree as a virtualized list spread across three scroll views kept in step:
 * two item columns and a gradient column. While enabled, each Update rebuilds the layout when the
 * list is marked dirty, when the viewport height changes, or every updateInterval seconds if the
 * vertical position has moved. A rebuild walks the tree recursively and gives each shown node a
 * slot of elemHeight. It repaints nodes inside the viewport plus a margin, releases the rest, and
 * sets all three content heights to the total. The scroll view the user last drove becomes main,
 * and its normalized position is copied to the other two. About 0.2 s after a rebuild, row width
 * is widened to the largest preferred width.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class DocumentsListBuilder : MonoBehaviour
{
	// On the start
	[SerializeField] private int startingPool = 10;
	/// <summary>
	/// Rows kept beyond each edge of the viewport; Start turns this into renderDistance, e.g. 2 *
	/// 48 = 96 units.
	/// </summary>
	[SerializeField] private int extraRowsCount = 2;
	/// <summary>
	/// Seconds between periodic checks of the scroll position in DirtyUpdate; a dirty list is
	/// rebuilt without waiting.
	/// </summary>
	[SerializeField] private float updateInterval = 0.2f;

	/// <summary>
	/// Gates Update entirely; it is set through IsActive.
	/// </summary>
	[NonSerialized] private bool isEnabled;
	[SerializeField] private MyScroll sc1;
	[SerializeField] private MyScroll sc2;
	[SerializeField] private MyScroll scGradient;

	[SerializeField] private DocumentFileItemView itemFilePrefab;
	[SerializeField] private DocumentFileItemView2 itemFilePrefab2;

	[SerializeField] private DocumentFolderItemView itemFolderPrefab;
	[SerializeField] private DocumentFolderItemView2 itemFolderPrefab2;

	[SerializeField] private ui5.ColorToggle5 gradientPrefab;

	// For testing
	[SerializeField] private bool editorClear = false;

	// Support variables
	[SerializeField] private bool listIsDirty;
	[SerializeField] private bool needRefreshWdth;
	/// <summary>
	/// Row height used by the layout; ShowElementCrt uses the literal 48 for the same height.
	/// </summary>
	private float elemHeight = 48f;
	/// <summary>
	/// Indents are cumulative: a node's offset is its parent's plus one of these, starting at -12,
	/// so a root folder gets 12 and a file inside it 12 + 42 = 54.
	/// </summary>
	private int folderOffset = 24;
	private int fileOffset = 42;

	/// <summary>
	/// Time of the last rebuild; WidthRefreshUpdate waits at least 0.2 s after it.
	/// </summary>
	private DateTime lastDirtyRefresh;
	private float currentElemsWidth;

	/// <summary>
	/// Starts outside 0..1, so the first periodic check never matches it.
	/// </summary>
	private float lastUpdatePosition = -1f;
	private float renderDistance = 100f;

	/// <summary>
	/// Upd copies main's position to follower and to the gradient column.
	/// </summary>
	private MyScroll main;
	private MyScroll follower;


	[SerializeField] private Text noMatchesFoundLabel;

	public bool isFiltering
	{
		get; private set;
	}

	public bool isFoldersOnlyMode
	{
		get; private set;
	}

	//--------------------------------

	private DocumentNode tree;

	private float scrollCurrentTime;
	private float lastViewportHeight;
	private float lastViewportWidth;

	/// <summary>
	/// Band of top-based content offsets in which rows keep their views; set by
	/// RefreshElementsVisibility before the recursion reads it.
	/// </summary>
	private float minY;
	private float maxY;

	private void Awake()
	{
		main = sc1;
		follower = sc2;
		(sc1.verticalScrollbar as MyScrollbar).touch += () => { main = sc1; follower = sc2; };

		// Whichever scroll view raises act, or sc1's scrollbar being touched, becomes the source,
		// so positions flow one way only.
		sc1.act += ()=> { main = sc1; follower = sc2; };
		sc2.act += ()=> { main = sc2; follower = sc1; };

		sc1.upd += Upd;
		sc2.upd += Upd;

		// Both columns start at the top.
		sc1.content.anchoredPosition = Vector2.zero;
		sc2.content.anchoredPosition = Vector2.zero;
	}

	private void Upd()
	{
		// Copies only when the two differ; the gradient column is written but never compared.
		if (!Mathf.Approximately(follower.verticalNormalizedPosition, main.verticalNormalizedPosition))
		{
			follower.verticalNormalizedPosition = main.verticalNormalizedPosition;
			scGradient.verticalNormalizedPosition = main.verticalNormalizedPosition;
		}
	}

	protected virtual void Start()
	{
		// Each prefab gets a pool of startingPool instances up front.
		itemFilePrefab.gameObject.CreatePool(startingPool);
		itemFilePrefab2.gameObject.CreatePool(startingPool);

		itemFolderPrefab.gameObject.CreatePool(startingPool);
		itemFolderPrefab2.gameObject.CreatePool(startingPool);

		gradientPrefab.gameObject.CreatePool(startingPool);

		renderDistance = extraRowsCount * elemHeight;
	}

	public bool IsActive
	{
		get
		{
			return isEnabled;
		}
		set
		{
			isEnabled = value;
			// Enabling forces a rebuild; disabling only stops Update and leaves rows as they are.
			if (isEnabled)
			{
				SetDirty();
			}
		}
	}

	public void ToggleFilteredMode(bool filtersOn)
	{
		// Views built for the old mode are released before the flag changes, then the list is
		// rebuilt; Clear reads tree, so LinkList must have been called first.
		if (isFiltering != filtersOn)
		{
			Clear();
			this.isFiltering = filtersOn;
			SetDirty();
		}
	}

	public void ToggleFoldersMode(bool foldersOnly)
	{
		if (isFoldersOnlyMode != foldersOnly)
		{
			Clear();
			this.isFoldersOnlyMode = foldersOnly;
			SetDirty();
		}
	}

	public void LinkList(DocumentNode tree)
	{
		this.tree = tree;
		SetDirty();
	}


	// Дирти это значит нужно перерассчитать
	public void SetDirty()
	{
		listIsDirty = true;
	}

	public void Clear()
	{
		this.tree.RunAction((t) => { t.Release(); });
	}

	//--------------------------------------------------

	private void Update()
	{
		if (!isEnabled)
		{
			return;
		}

		if (editorClear)
		{
			editorClear = false;
			Clear();
			SetDirty();
		}

		DirtyUpdate();
		WidthRefreshUpdate();
	}

	private void DirtyUpdate()
	{
		if (!listIsDirty)
		{
			// A change in viewport height, e.g. a window resize, forces a rebuild even without
			// SetDirty.
			listIsDirty = lastViewportHeight != sc1.viewport.rect.height;
		}
		lastViewportHeight = sc1.viewport.rect.height;

		{
			// Content is snapped back only when it is at least as wide as the viewport and
			// scrolled past its right edge: viewport 300, content 500 gives max -200, so x = -250
			// becomes -200.
			var pos = sc1.content.anchoredPosition;
			if (pos.x < sc1.viewport.rect.width - sc1.content.rect.width)
			{
				var clampedPos = sc1.content.anchoredPosition;
				var max = sc1.viewport.rect.width - sc1.content.rect.width;
				if (max <= 0)
				{
					clampedPos.x = max;
					sc1.content.anchoredPosition = clampedPos;
				}
			}
		}

		// Check scroll Y position
		scrollCurrentTime -= Time.deltaTime;
		// The timer is reset before the position test, so a skipped check waits a full interval
		// again.
		if (this.listIsDirty || scrollCurrentTime <= 0)
		{
			scrollCurrentTime = updateInterval;

			float newPos = sc1.verticalNormalizedPosition;
			// Movement under 0.0001 is ignored unless the list is dirty.
			if (!this.listIsDirty && Math.Abs(lastUpdatePosition - newPos) < 0.0001f)
			{
				return;
			}

			// Overscroll is clamped before the position is recorded.
			if (newPos < 0 || newPos > 1)
			{
				sc1.verticalNormalizedPosition = Mathf.Clamp01(newPos);
			}

			lastUpdatePosition = sc1.verticalNormalizedPosition;
			RefreshElementsVisibility();

			// Schedules a width pass; it runs once rebuilding has settled.
			needRefreshWdth = true;
			lastDirtyRefresh = DateTime.Now;
		}

		// When all rows fit, the three columns are pinned to the top; if that moved sc1, the
		// visible band changed and a rebuild is requested.
		if (sc1.viewport.rect.height > sc1.content.rect.height)
		{
			var lastContentPos = sc1.content.anchoredPosition;
			sc1.content.anchoredPosition = new Vector2(sc1.content.anchoredPosition.x, 0);
			sc2.content.anchoredPosition = new Vector2(sc2.content.anchoredPosition.x, 0);
			scGradient.content.anchoredPosition = new Vector2(scGradient.content.anchoredPosition.x, 0);

			if (lastContentPos != sc1.content.anchoredPosition)
			{
				Debug.LogWarning("new rebuild");
				SetDirty();
			}
		}
	}

	private void RefreshElementsVisibility()
	{
		// The band runs from the top offset to one viewport below it, widened by renderDistance:
		// offset 480, viewport 300 and margin 96 give 384..876, so a row at 336..384 stays and one
		// at 288..336 is released.
		float topOffset = UIHelper.TopOffset(sc1);
		minY = topOffset - renderDistance;
		maxY = topOffset + sc1.viewport.rect.height + renderDistance;
		// The root starts at -12 so that its own indent adds to a positive offset.
		float totalHeight = isFiltering ? UpdateTreeFiltered(0, tree, null) : UpdateTree(0, tree, -12, null);

		// The label shows only in filter mode when no row took any height.
		noMatchesFoundLabel.gameObject.SetActive(isFiltering && totalHeight == 0);

		// All three contents get the same height so their normalized positions match.
		sc1.content.sizeDelta = new Vector2(sc1.content.sizeDelta.x, totalHeight);
		sc2.content.sizeDelta = new Vector2(sc2.content.sizeDelta.x, totalHeight);
		scGradient.content.sizeDelta = new Vector2(scGradient.content.sizeDelta.x, totalHeight);

		listIsDirty = false;
	}

	/// <summary>
	/// Passing a list switches the recursion to collecting mode: nothing is released or repainted
	/// and y is not advanced, so the list holds nodes in display order.
	/// </summary>
	public List<DocumentNode> GetFullVisibleList()
	{
		List<DocumentNode> result = new List<DocumentNode>();
		if (isFiltering)
		{
			UpdateTreeFiltered(0, tree, result);
		}
		else
		{
			UpdateTree(0, tree, -12, result);
		}
		return result;
	}

	//-----------------------------------

	private void WidthRefreshUpdate()
	{
		// Width is recomputed only after the list is clean and 0.2 s have passed since the last
		// rebuild, so rapid rebuilds share one pass.
		if (!listIsDirty && needRefreshWdth)
		{
			if ((DateTime.Now - lastDirtyRefresh).TotalSeconds > 0.20f)
			{
				RefreshElementsWidth();
			}
		}
	}

	/// <summary>
	/// Pushes w to every node without touching the content size or currentElemsWidth.
	/// </summary>
	public void ManualRefreshWidth(float w)
	{
		tree.RunAction((t) => { t.SetWidth(w); });
	}

	private void RefreshElementsWidth()
	{
		needRefreshWdth = false;
		var viewportWidth = sc1.viewport.rect.width;
		// GetMaxWidth returns -1 when no node has views, so the viewport width wins.
		var maxWidth = GetMaxWidth(tree);
		currentElemsWidth = Mathf.Max(viewportWidth, maxWidth);

		var contentSize = sc1.content.sizeDelta;
		// An unchanged width skips the pass over the tree; only sc1's content width is set here.
		if (contentSize.x == currentElemsWidth)
		{
			return;
		}

		contentSize.x = currentElemsWidth;
		sc1.content.sizeDelta = contentSize;

		tree.RunAction((t) => { t.SetWidth(currentElemsWidth); });
	}

	private float GetMaxWidth(DocumentNode doc)
	{
		float max = -1;
		if (doc.ViewsExists)
		{
			max = doc.GetPreferredWidth();
		}
		for (int i = 0; i < doc.children.Count; i++)
		{
			float childMax = GetMaxWidth(doc.children[i]);
			if (childMax > max)
			{
				max = childMax;
			}
		}
		return max;
	}

	// RECURSION ----------------------

	private float UpdateTree(float y, DocumentNode element, int parentXoffset, List<DocumentNode> fullVisibleList)
	{
		// A null list means layout mode, which releases or repaints views; otherwise nodes are
		// only collected.
		bool checkNeedRecycle = fullVisibleList == null;

		// In folders-only mode a file takes no height and its children are not visited.
		if (isFoldersOnlyMode && element.isFile)
		{
			if (checkNeedRecycle)
			{
				element.Release();
			}
			return y;
		}
		element.isFilterMode = false;

		int offset = parentXoffset + (element.isFolder ? folderOffset : fileOffset);
		float elemMinYPos = y;
		float elemMaxYPos = y + elemHeight;

		if (checkNeedRecycle)
		{
			// An off-band row is released, but y still advances so later rows keep their
			// positions.
			if (elemMaxYPos < minY || elemMinYPos > maxY)
			{
				element.Release();
			}
			else
			{
				element.offset = offset;
				PrepareElement(element);
				element.Repaint(elemMinYPos, currentElemsWidth);
			}
			y = elemMaxYPos;
		}
		else
		{
			fullVisibleList.Add(element);
		}

		// A closed node's whole subtree is released in layout mode so no stale rows stay visible;
		// in collecting mode it is skipped.
		if (element.isOpen)
		{
			for (int i = 0; i < element.children.Count; i++)
			{
				y = UpdateTree(y, element.children[i], offset, fullVisibleList);
			}
		}
		else if (checkNeedRecycle)
		{
			for (int i = 0; i < element.children.Count; i++)
			{
				element.children[i].RunAction((t) => { t.Release(); });
			}
		}

		return y;
	}

	/// <summary>
	/// Prefabs and parent containers are assigned once, the first time View1Prefab is null,
	/// choosing file or folder views.
	/// </summary>
	private void PrepareElement(DocumentNode element)
	{
		if (element.View1Prefab == null)
		{
			if (element.isFile)
			{
				element.View1Prefab = itemFilePrefab;
				element.View2Prefab = itemFilePrefab2;
				element.grdientPrefab = gradientPrefab;
			}
			else
			{
				element.View1Prefab = itemFolderPrefab;
				element.View2Prefab = itemFolderPrefab2;
				element.grdientPrefab = gradientPrefab;
			}

			element.parent1 = sc1.content;
			element.parent2 = sc2.content;
			element.parent3 = scGradient.content;
		}
	}

	// чтобы для режима пиоиска не менять код разбиваем на 2
	// новая функция отличается в if (!element.isFiltered) от UpdateTree
	private float UpdateTreeFiltered(float y, DocumentNode element, List<DocumentNode> fullVisibleList)
	{
		// Filter mode flattens the tree: every row is indented 6 and every node is visited
		// whatever isOpen says.
		element.isFilterMode = true;
		bool checkNeedRecycle = fullVisibleList == null;

		if (isFoldersOnlyMode && element.isFile)
		{
			if (checkNeedRecycle)
			{
				element.Release();
			}
			return y;
		}

		// A node with isFiltered set takes no slot and is released, yet its children are still
		// walked, so a matching file under a hidden folder moves up into the folder's slot.
		if (!element.isFiltered)
		{
			if (checkNeedRecycle)
			{
				float elemMinYPos = y;
				float elemMaxYPos = y + elemHeight;

				if (elemMaxYPos < minY || elemMinYPos > maxY)
				{
					element.Release();
				}
				else
				{
					element.offset = 6;
					PrepareElement(element);
					element.Repaint(elemMinYPos, currentElemsWidth);
				}
				y = elemMaxYPos;
			}
			else
			{
				fullVisibleList.Add(element);
			}
		}
		else if (checkNeedRecycle)
		{
			element.Release();
		}

		for (int i = 0; i < element.children.Count; i++)
		{
			y = UpdateTreeFiltered(y, element.children[i], fullVisibleList);
		}

		return y;
	}

	//-------------------------
	// Select

	public void ShowElement(int indx)
	{
		this.StartCoroutine(ShowElementCrt(indx));
	}

	/// <summary>
	/// Waits one frame, then scrolls only as far as needed to show row indx: with top 0 and
	/// viewport 300, index 10 spans 480..528, so the top offset becomes 228.
	/// </summary>
	private System.Collections.IEnumerator ShowElementCrt(int indx)
	{
		yield return null;

		float min = UIHelper.TopOffset(sc1);
		float h = sc1.viewport.rect.height;
		float max = min + h;

		float elemMin = (indx * 48);
		float elemMax = (indx + 1) * 48;

		if (elemMin < min)
		{
			this.SetTopOffsetNow(elemMin);
		}
		else if (elemMax > max)
		{
			this.SetTopOffsetNow(elemMax - h);
		}

		SetDirty();
	}

	/// <summary>
	/// Gives the position in display order, or -1 if the node is not shown; pairs with ShowElement.
	/// </summary>
	public int GetElementIndexInHierarchy(DocumentNode element)
	{
		List<DocumentNode> visibleNodes = this.GetFullVisibleList();
		return visibleNodes.FindIndex((d) => { return d == element; });
	}

	/// <summary>
	/// The same top offset goes to all three views so they stay aligned.
	/// </summary>
	private void SetTopOffsetNow(float offset)
	{
		UIHelper.SetTopOffset(sc1, sc1.transform as RectTransform, offset);
		UIHelper.SetTopOffset(sc2, sc2.transform as RectTransform, offset);
		UIHelper.SetTopOffset(scGradient, scGradient.transform as RectTransform, offset);
	}
}
