/*
 * Shows one marker's comments as a scrolling chat and sends new ones through a message controller.
 * Comments are grouped by GetMessages into MessagesUnion blocks kept in orderedComments, but GUI
 * elements are created lazily: first for the newest blocks, then for older ones in batches as the
 * user scrolls toward the top. Refresh loads a marker, and HandleMarkerCommentsAdded merges later
 * arrivals into the same lists. Two coroutines started in Start keep polling: one marks comments
 * read while the view sits at the bottom, the other creates more elements and scrolls to a pending
 * attachToSelect. orderedComments, messagesGUIDs and visibleChatElements are kept in step and are
 * reset together by Clear.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;

using vim;

using Marker = vim.Marker;
using Color = UnityEngine.Color;

using aux;

using iGUI;

using ui.common;

using MimeEnum = vim.Marker.BaseAttachmentComment.MimeEnum;
using Vector2 = UnityEngine.Vector2;

public class GUIMarkerChat : MonoBehaviour, iMarkerPanel
{
	[SerializeField]
	private iGUIElement container;

	[SerializeField]
	private iGUIScrollView scrollView;

	[SerializeField]
	private iGUIElement chatElemsContainer;

	[SerializeField]
	private MarkerAttachmentsElement attachmentPrefab;

	[SerializeField]
	private MarkerChatTextElement textPrefab;

	[SerializeField]
	private MarkerChatMarkupElement markupPrefab;

	[SerializeField]
	private MarkerDateElement datePrefab;

	/// <summary>
	/// Re-raised from the message controller's own paste event, wired in Awake.
	/// </summary>
	public event Action<ChatMessageController.PasteTextureData> OnTexturePasted;

	[SerializeField]
	public ChatMessageController messageController;

	[SerializeField]
	private Element blockArea;

	[SerializeField]
	private iGUIElement showMoreMessagesButtonContainer;

	/// <summary>
	/// Alternates with white to stripe neighbouring chat elements.
	/// </summary>
	private Color grayBackground = ColorsDef.FromInt(240, 240, 240);

	/// <summary>
	/// All message blocks of the current marker, in the order GetMessages built them. Blocks that
	/// have elements always form the tail of this list, because older blocks are only ever created
	/// and inserted at the top.
	/// </summary>
	private List<MessagesUnion> orderedComments = new List<MessagesUnion>();

	/// <summary>
	/// GUID strings of every comment held in orderedComments. HandleMarkerCommentsAdded uses them
	/// to tell updates of known comments from new ones.
	/// </summary>
	private HashSet<string> messagesGUIDs = new HashSet<string>();

	/// <summary>
	/// Elements created so far, in display order from top to bottom. Indexes here drive element
	/// names, background stripes and date headers.
	/// </summary>
	private List<iChatElement> visibleChatElements = new List<iChatElement>();

	/// <summary>
	/// Pixels above the scroll view's top edge. Older elements keep being created until the first
	/// element's top lies farther up than this.
	/// </summary>
	private float topOffset = 1000f;

	/// <summary>
	/// Attachment to scroll to once its marker is shown. ScrollToAttach consumes it, and while it
	/// is set InsertGameObjs does not auto-scroll to the bottom.
	/// </summary>
	public static Marker.AttachmentComment attachToSelect;

	public MarkerComponent markerComponent { get; private set; }

	public event Action<Marker.Comment> OnCommentClicked;

	public event Action<MarkerComponent, Marker.MarkupsComment> OnMarkupsImageCommentClicked;

	private void Awake()
	{
		if (messageController != null)
		{
			messageController.SetMaxHeightContainer(container);

			messageController.send += OnSendComments;
			messageController.OnTexturePasted += (data) =>
			{
				if (OnTexturePasted != null)
				{
					OnTexturePasted(data);
				}
			};
		}

		// Showing the panel marks comments read; ReadComments itself checks the unread count and
		// visibility.
		container.enableCallback += (x) =>
		{
			ReadComments();
		};

		blockArea.clickCallback += () => { };

		Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshMessagesControllerVisibility;
		Singleton<Markers2>.Instance.OnLoadedProjectChanged += (p) =>
		{
			RefreshMessagesControllerVisibility();
		};
	}

	/// <summary>
	/// Both coroutines loop forever for the lifetime of the component.
	/// </summary>
	private void Start()
	{
		RefreshMessagesControllerVisibility();
		StartCoroutine(CheckToReadMessages());
		StartCoroutine(CheckIfNeedToCreateVisibleMessages());
	}

	public void ToggleBlock(bool blocked)
	{
		blockArea.setEnabled(blocked);
		container.refreshRect();
	}

	/// <summary>
	/// Polls every 0.7 s. ReadComments does nothing unless the marker has unread comments and the
	/// panel is visible.
	/// </summary>
	private IEnumerator CheckToReadMessages()
	{
		var checkTime = 0.7f;

		while (true)
		{
			if (IsAtTheBottomOfScroll())
			{
				ReadComments();
			}

			yield return new WaitForSeconds(checkTime);
		}
	}

	public void ToggleVisibility(bool visible)
	{
		container.setEnabled(visible);
	}

	public bool IsVisible
	{
		get { return container.enabled; }
	}

	/// <summary>
	/// Loading the same component again only retries the pending attachment scroll. Otherwise Clear
	/// stashes the previous draft and empties every list. A null comp leaves the panel cleared,
	/// with its input hidden.
	/// </summary>
	public void Refresh(MarkerComponent comp)
	{
		if (markerComponent == comp)
		{
			ScrollToAttach();
			return;
		}

		Clear();

		if (comp != null)
		{
			markerComponent = comp;
			if (messageController != null)
			{
				RefreshMessagesControllerVisibility();

				// Restores the draft text that Clear stashed for this marker.
				var savedData = Singleton<MarkersStash>.Instance.Load(markerComponent.data);

				if (savedData != null)
				{
					messageController.SetText(savedData.text);
				}
			}

			var comments = markerComponent.data.notNullComments();

			var messages = GetMessages(comments);

			orderedComments.AddRange(messages);
			// Registers the GUIDs so that later deliveries of these comments count as updates, not
			// as new blocks.
			messages.ForEach(u => u.msgs.ForEach(m => messagesGUIDs.Add(m.GUID.ToString())));

			// Creates elements for the newest blocks right away. The sync's completion then marks
			// the comments read.
			CreateMoreVisibleMessages();
			Singleton<Markers2>.Instance.SyncComments(markerComponent.data, ReadComments);
		}
	}

	/// <summary>
	/// The input is shown only when a marker is loaded and still exists, the user may create
	/// comments on it, and the project allows changes.
	/// </summary>
	private void RefreshMessagesControllerVisibility()
	{
		if (messageController != null)
		{
			var markers = Singleton<Markers2>.Instance;

			var toSet = markerComponent != null && markers.MarkerExists(markerComponent) && markers.IsEnabled(vim.Marker.OP.CREATE_COMMENT, markerComponent.data) && !LoadedProject.AllChangeOperationsDisabled();

			messageController.container.setEnabled(toSet);
		}
	}

	private void ReadComments()
	{
		if (markerComponent != null && markerComponent.data.UnreadComments > 0 && IsVisible)
		{
			Singleton<Markers2>.Instance.ReadComments(markerComponent);
		}
	}

	/// <summary>
	/// A non-empty draft is stashed before anything is wiped. Unity's Destroy takes effect later in
	/// the frame, so unparenting removes each element from chatElemsContainer at once.
	/// </summary>
	public void Clear()
	{
		if (markerComponent != null && messageController != null)
		{
			var text = messageController.GetText();
			if (!string.IsNullOrEmpty(text))
			{
				Singleton<MarkersStash>.Instance.Save(markerComponent.data, text);
			}
		}

		visibleChatElements.ForEach((e) =>
		{
			Destroy(e.gObject);
			e.gObject.transform.parent = null;
		});

		visibleChatElements.Clear();
		orderedComments.Clear();
		messagesGUIDs.Clear();
		// orderedComments is empty by now, so this hides the show-more button.
		RefreshMoreMessagesButton();
		scrollView.areaHeight = 0;
		scrollView.scrollPosition = Vector2.zero;
		scrollView.refreshRect();

		if (messageController != null)
		{
			messageController.Clear();
			messageController.container.setEnabled(false);
		}

		markerComponent = null;
	}

	/// <summary>
	/// Comments are ignored when the list is null or empty, or when they belong to a marker other
	/// than the loaded one. Known GUIDs refresh their visible element in place; blocks that have no
	/// elements yet are left untouched.
	/// </summary>
	public void HandleMarkerCommentsAdded(MarkerComponent marker, List<Marker.Comment> comments)
	{
		if (comments == null)
		{
			return;
		}

		if (markerComponent != marker)
		{
			return;
		}

		if (!comments.Any())
		{
			return;
		}

		RefreshMessagesControllerVisibility();

		// Remembers the count so that only elements appended below it are renamed and restriped.
		var lastVisibleMsgs = visibleChatElements.Count;

		var notReadComments = new List<Marker.Comment>();
		var readComments = new List<Marker.Comment>();
		foreach (var c in comments)
		{
			if (messagesGUIDs.Contains(c.GUID.ToString()))
			{
				readComments.Add(c);
			}
			else
			{
				notReadComments.Add(c);
			}
		}

		foreach (var cmnt in readComments)
		{
			var indx = visibleChatElements.FindIndex((e) =>
			{
				return e.GetComments().Exists(c => c.GUID == cmnt.GUID);
			});

			if (indx >= 0)
			{
				visibleChatElements[indx].RefreshCommonData(cmnt);
			}
		}

		var newComments = GetMessages(notReadComments);
		newComments.ForEach(n =>
		{
			n.msgs.ForEach(m =>
			{
				messagesGUIDs.Add(m.GUID.ToString());
			});
		});

		var anyVisibleComment = visibleChatElements.Any();
		var anyNewComment = newComments.Any();

		// When the first new block is a single attachment with the same Created and Reporter as
		// the last visible attachment group, it joins that element instead of making a new one.
		// For example, if the group grows from 200 to 320 px, the area and the scroll position
		// both move down by 120.
		if (anyVisibleComment && anyNewComment)
		{
			var lastVisisbleElem = visibleChatElements.Last();
			var lastMessagesUnion = newComments[0];
			var attachCommet = lastMessagesUnion.msgs[0] as Marker.AttachmentComment;

			if ((lastVisisbleElem.eType == eChatElement.ATTACHES) && (lastMessagesUnion.msgs.Count == 1) && (attachCommet != null))
			{
				var cmp = new CommentsByDateAndReporter();

				var join = cmp.Compare(lastVisisbleElem.GetComments().Last(), attachCommet) == 0;

				if (join)
				{
					var attahesElem = lastVisisbleElem as MarkerAttachmentsElement;

					var toPrevHeight = attahesElem.mContainer.rect.height;

					if (attachCommet.IsTypeOf(MimeEnum.Pdf))
					{
						attahesElem.AddPDFElement(attachCommet);
					}
					else
					{
						attahesElem.AddImageElement(markerComponent.data, attachCommet);
					}

					var newHeight = attahesElem.mContainer.rect.height;

					var deltaHeight = newHeight - toPrevHeight;

					scrollView.areaHeight += deltaHeight;
					scrollView.setVerticalScrollPosition(scrollView.scrollPosition.y + deltaHeight);
					scrollView.refreshRect();

					// The attachment is added to the data of the last existing block too, so
					// orderedComments still matches the screen.
					orderedComments.Last().msgs.Add(attachCommet);

					newComments.RemoveAt(0);
				}
			}

			CreateMessagesAndAdd(newComments);
		}
		else if ((newComments.Count == 1) && (!anyVisibleComment) && orderedComments.Any())
		{
			var cmp = new CommentsByDateAndReporter();

			var lastComment = orderedComments.Last();
			var lastAttich = lastComment.msgs[0] as Marker.AttachmentComment;

			var newSingleComment = newComments[0].msgs[0];

			var join = (lastAttich != null) && (cmp.Compare(lastAttich, newSingleComment) == 0);

			if (join)
			{
				lastComment.msgs.Add(newSingleComment);

				newComments.Clear();
			}
		}

		// Joined blocks were removed from newComments above, so only separate blocks are appended
		// here.
		orderedComments.AddRange(newComments);

		if (visibleChatElements.Count > lastVisibleMsgs)
		{
			RefreshElementsOrder(lastVisibleMsgs);

			// Stripes restart from the element just before the new ones. For example, with 5 old
			// elements and 8 now, elements 5 to 7 are coloured relative to element 4.
			var basedOn = lastVisibleMsgs <= 0 ? 0 : lastVisibleMsgs - 1;

			RefreshVisibleElementsBackground(lastVisibleMsgs, visibleChatElements.Count - 1, basedOn);

			RefreshScrollAreaHeight();
		}
	}

	private void CreateMessagesAndAdd(List<MessagesUnion> newComments)
	{
		CreateMessagesAndInsert(visibleChatElements.Count, newComments);
	}

	/// <summary>
	/// Each block yields its attachments, text and markup elements in that order. All of them are
	/// inserted as one run at indx.
	/// </summary>
	private void CreateMessagesAndInsert(int indx, List<MessagesUnion> newComments)
	{
		if (!newComments.Any())
		{
			return;
		}

		newComments.ForEach((c) =>
		{
			CreateGuiElements(c);
		});

		var allElems = new List<iChatElement>();

		foreach (var msg in newComments)
		{
			if (msg.attachesElement != null)
			{
				allElems.Add(msg.attachesElement);
			}

			if (msg.textElement != null)
			{
				allElems.Add(msg.textElement);
			}

			if (msg.markupElement != null)
			{
				allElems.Add(msg.markupElement);
			}
		}

		InsertGameObjs(allElems, indx);
	}

	/// <summary>
	/// Names each element's GameObject after its 1-based position in visibleChatElements.
	/// </summary>
	private void RefreshElementsOrder(int fromIndx = 0)
	{
		for (var i = fromIndx; i < visibleChatElements.Count; ++i)
		{
			var gObj = visibleChatElements[i].gObject;
			gObj.RenameByOrder(i + 1);
		}
	}

	/// <summary>
	/// Takes the colour at basedOn as the reference. Elements with the same index parity get that
	/// colour and the others get the alternate one. For example, if element 4 is white, elements 5,
	/// 6 and 7 become gray, white and gray. Out-of-range arguments are logged and ignored.
	/// </summary>
	private void RefreshVisibleElementsBackground(int fromIndx, int toIndx, int basedOn)
	{
		var count = visibleChatElements.Count;
		if ((fromIndx > toIndx) || (fromIndx < 0) || (toIndx < 0) || (basedOn < 0) || (fromIndx >= count) || (toIndx >= count) || (basedOn >= count))
		{
			Debug.LogError("this shouldnt happen " + fromIndx + " " + toIndx + " " + basedOn + " " + visibleChatElements.Count);
			return;
		}

		var firstBackground = visibleChatElements[basedOn].GetBackground;

		var secondBackground = firstBackground == Color.white ? grayBackground : Color.white;

		var firstBackgroundParty = basedOn % 2;

		for (var i = fromIndx; i <= toIndx; ++i)
		{
			var elem = visibleChatElements[i];
			elem.SetBackground(i % 2 != firstBackgroundParty ? secondBackground : firstBackground);
		}
	}

	/// <summary>
	/// Usage is recorded only for a non-empty send, but the stashed draft is cleared in either
	/// case.
	/// </summary>
	private void OnSendComments(List<Marker.Comment> comments)
	{
		if (markerComponent == null)
		{
			return;
		}

		if (comments.Count > 0)
		{
			Statistics.AddStat(StatActionType.IssueComment, null);
		}

		Singleton<MarkersStash>.Instance.ClearSavedData(markerComponent.data);

		Singleton<Markers2>.Instance.Send(markerComponent.data, comments);
	}

	/// <summary>
	/// Each pass scrolls to any pending attachment and creates older elements if needed. When the
	/// count changes, the scroll position is pinned across two end-of-frame waits (and by Update)
	/// while the layout settles. Otherwise it polls every 0.5 s.
	/// </summary>
	private IEnumerator CheckIfNeedToCreateVisibleMessages()
	{
		while (true)
		{
			var lastVisibleMsgs = visibleChatElements.Count;

			ScrollToAttach();
			CreateMoreVisibleMessages();

			if (visibleChatElements.Count != lastVisibleMsgs)
			{
				scrollView.ignoreScrollBars = true;
			}

			if (scrollView.ignoreScrollBars)
			{
				lastScrollPos = scrollView.scrollPosition.y;
				yield return new WaitForEndOfFrame();
				scrollView.setVerticalScrollPosition(lastScrollPos);
				yield return new WaitForEndOfFrame();
				scrollView.setVerticalScrollPosition(lastScrollPos);
				scrollView.ignoreScrollBars = false;
			}
			else
			{
				yield return new WaitForSeconds(0.5f);
			}
		}
	}

	/// <summary>
	/// Scroll position pinned while scrollView.ignoreScrollBars is set; shared by the coroutine and
	/// Update.
	/// </summary>
	private float lastScrollPos;

	private void Update()
	{
		if (scrollView.ignoreScrollBars)
		{
			scrollView.setVerticalScrollPosition(lastScrollPos);
		}
	}

	/// <summary>
	/// Runs when nothing is shown but blocks exist, or when the mouse button is up and the
	/// show-more button's top is no more than 20 px above the scroll view's top. It starts from the
	/// newest block, or from the block just before the oldest created one. It only starts if the
	/// first element lies within topOffset above the view.
	/// </summary>
	private void CreateMoreVisibleMessages()
	{
		var needFirstElems = !visibleChatElements.Any() && orderedComments.Any();
		var needLastElems = !needFirstElems && (!Input.GetMouseButton(0) && (showMoreMessagesButtonContainer.getAbsoluteRectNonScaled().y + 20 >= scrollView.getAbsoluteRectNonScaled().y));

		var refreshLastElements = needFirstElems || needLastElems;

		if (refreshLastElements)
		{
			int firstIndx = -1;

			if (!orderedComments.Any())
			{
				return;
			}

			if (!visibleChatElements.Any())
			{
				firstIndx = orderedComments.Count - 1;
			}
			else
			{
				var firstElem = visibleChatElements.First();

				var elemPos = firstElem.mContainer.getAbsoluteRectNonScaled();

				if (elemPos.y >= -topOffset)
				{
					firstIndx = GetLeastVisibleIndex() - 1;
				}
			}

			// -1 here means nothing is left to create, or the first element is already far enough
			// above the view.
			if (firstIndx < 0)
			{
				return;
			}

			var elements2create = 9;

			var currentVisibleLen = visibleChatElements.Count();

			var lastScrollAreaHeight = scrollView.areaHeight;

			// Walks back in batches of 9 blocks, each inserted at the top. For example, with 25
			// blocks and none created, the ranges are 16–24, 7–15 and then 0–6 (fromIndex -2 is
			// clamped and the count cut to 7). It stops early once the first element passes
			// topOffset.
			for (var indx = firstIndx; indx >= 0; indx -= elements2create)
			{
				var fromIndex = indx - elements2create + 1;

				var count = elements2create;

				if (fromIndex < 0)
				{
					count += fromIndex;
					fromIndex = 0;
				}

				var range = orderedComments.GetRange(fromIndex, count);

				CreateMessagesAndInsert(0, range);

				RefreshDueToNewElements(ref lastScrollAreaHeight);

				var newFirstElem = visibleChatElements.First();
				var elemPos = newFirstElem.mContainer.getAbsoluteRectNonScaled();
				var leastVisibleElementOutsideOfScreen = elemPos.y < -topOffset;
				if (leastVisibleElementOutsideOfScreen)
				{
					break;
				}
			}

			if ((visibleChatElements.Count() != currentVisibleLen))
			{
				// New elements occupy the front of the list, so stripes are based on the first
				// element that existed before, or on element 0 when none did.
				var firstBackground = currentVisibleLen <= 0 ? 0 : (visibleChatElements.Count() - currentVisibleLen);

				RefreshVisibleElementsBackground(0, visibleChatElements.Count() - currentVisibleLen - 1, firstBackground);
			}
		}
	}

	/// <summary>
	/// The button stays visible while the oldest block still has no elements. setEnabled is only
	/// called when the state actually changes.
	/// </summary>
	private void RefreshMoreMessagesButton()
	{
		var needEnableButton = orderedComments.Any() && !orderedComments.First().IsCreated;

		if (showMoreMessagesButtonContainer.enabled != needEnableButton)
		{
			showMoreMessagesButtonContainer.setEnabled(needEnableButton);
		}
	}

	/// <summary>
	/// Index of the oldest block that has elements, or -1 if none has.
	/// </summary>
	private int GetLeastVisibleIndex()
	{
		return orderedComments.FindIndex((c) => c.IsCreated);
	}

	/// <summary>
	/// Index of the newest block that has no elements, or -1 if all have them.
	/// </summary>
	private int GetMaxNotVisibleIndex()
	{
		return orderedComments.FindLastIndex(c => !c.IsCreated);
	}

	/// <summary>
	/// After inserting at the top, the scroll position moves down by the growth of the area, so the
	/// same content stays on screen; it is capped at the largest valid position. For example, if
	/// the area grows from 1000 to 1400 px, a scroll position of 50 becomes 450. The ref value
	/// becomes the baseline for the next batch.
	/// </summary>
	private void RefreshDueToNewElements(ref float lastScrollAreaHeight)
	{
		RefreshMoreMessagesButton();
		RefreshElementsOrder();
		RefreshScrollAreaHeight();

		var maxVert = scrollView.areaHeight - scrollView.rect.height;
		var deltaVert = scrollView.areaHeight - lastScrollAreaHeight;
		scrollView.setVerticalScrollPosition(Mathf.Min(deltaVert + scrollView.scrollPosition.y, maxVert));
		scrollView.refreshRect();

		lastScrollAreaHeight = scrollView.areaHeight;
	}

	/// <summary>
	/// GetMessages never adds to a markup block, so a markup comment always arrives alone.
	/// hasComment is true when the markup is the marker's first comment.
	/// </summary>
	private void CreateGuiElements(MessagesUnion oneMessageComments)
	{
		if ((oneMessageComments.msgs.Count == 1) && (oneMessageComments.msgs[0] is Marker.MarkupsComment))
		{
			var markupCmnt = oneMessageComments.msgs[0] as Marker.MarkupsComment;

			var hasComment = (markerComponent.data.Comments[0].GUID == markupCmnt.GUID);

			var markupChatElement = (GameObject.Instantiate(markupPrefab.gameObject) as GameObject);

			oneMessageComments.markupElement = markupChatElement.GetComponent<MarkerChatMarkupElement>();

			System.Action callback = () =>
			{
				if (OnMarkupsImageCommentClicked != null)
				{
					OnMarkupsImageCommentClicked(markerComponent, markupCmnt);
				}
			};

			oneMessageComments.markupElement.Refresh(markerComponent.data, markupCmnt, hasComment, callback);

			return;
		}

		// All attachments of a block share one attachments element, whose common data comes from
		// the first attachment. The last non-attachment comment becomes the text element.
		var index = -1;

		for (var i = 0; i < oneMessageComments.msgs.Count; ++i)
		{
			var oneMessage = oneMessageComments.msgs[i] as Marker.AttachmentComment;

			if (oneMessage != null)
			{
				if (oneMessageComments.attachesElement == null)
				{
					var gObj = (GameObject.Instantiate(attachmentPrefab.gameObject) as GameObject);

					oneMessageComments.attachesElement = gObj.GetComponent<MarkerAttachmentsElement>();

					oneMessageComments.attachesElement.RefreshCommonData(oneMessage);
				}

				if (oneMessage.IsTypeOf(MimeEnum.Pdf))
				{
					oneMessageComments.attachesElement.AddPDFElement(oneMessage);
				}
				else
				{
					oneMessageComments.attachesElement.AddImageElement(markerComponent.data, oneMessage);
				}
			}
			else
			{
				index = i;
			}
		}

		if (index >= 0)
		{
			var gObj = (GameObject.Instantiate(textPrefab.gameObject) as GameObject);

			oneMessageComments.textElement = gObj.GetComponent<MarkerChatTextElement>();

			var text = oneMessageComments.msgs[index];

			if (text is Marker.TextComment)
			{
				oneMessageComments.textElement.Refresh(text as Marker.TextComment);
			}
			else if (text is Marker.DiffComment)
			{
				oneMessageComments.textElement.Refresh(text as Marker.DiffComment);
			}
		}
	}

	/// <summary>
	/// True within 10 px of the bottom. For example, an area of 1000, a scroll position of 395 and
	/// a height of 600 leave 5 px.
	/// </summary>
	private bool IsAtTheBottomOfScroll()
	{
		return scrollView.areaHeight - scrollView.scrollPosition.y - scrollView.getAbsoluteRectNonScaled().height < 10f;
	}

	private void InsertGameObjs(List<iChatElement> chatElems, int indxAt)
	{
		// Checked before inserting, so the position before insertion decides whether to follow new
		// messages to the bottom.
		var atTheEnd = IsAtTheBottomOfScroll();

		visibleChatElements.InsertRange(indxAt, chatElems);

		// Covers one neighbour on each side, because an insertion can change whether the following
		// element needs a date header.
		RefreshDates(indxAt - 1, indxAt + chatElems.Count);

		foreach (var elem in chatElems)
		{
			elem.gObject.transform.parent = chatElemsContainer.transform;

			elem.heightChanged += RefreshScrollAreaHeight;

			elem.OnClick += () =>
			{
				this.OnItemClick(elem);
			};
		}

		if (atTheEnd)
		{
			if (attachToSelect == null)
			{
				if (repositionScrollRoutine != null) StopCoroutine(repositionScrollRoutine);
				repositionScrollRoutine = StartCoroutine(RepositionScrollOnBottom());
			}
		}
	}

	/// <summary>
	/// Reports the element's last comment; elements without comments raise nothing.
	/// </summary>
	private void OnItemClick(iChatElement elem)
	{
		var cmnts = elem.GetComments();

		Marker.Comment firstOrDefault = null;

		if (cmnts.Count > 0)
		{
			firstOrDefault = cmnts.Last();
		}

		if (OnCommentClicked != null && firstOrDefault != null)
		{
			OnCommentClicked(firstOrDefault);
		}
	}

	/// <summary>
	/// Shows a date on the first element and wherever the local calendar day differs from the
	/// previous element's; otherwise the date is hidden. Indexes out of range are skipped, so
	/// callers may pass -1 or Count.
	/// </summary>
	private void RefreshDates(int fromIndx, int toIndx)
	{
		for (var i = fromIndx; i <= toIndx; ++i)
		{
			if (i < 0 || i >= visibleChatElements.Count)
			{
				continue;
			}

			var index = i;
			var elem = visibleChatElements[index];

			if (index == 0)
			{
				elem.ShowDate(elem.Date);
			}
			else
			{
				DateTime prevMsgDate;
				var date = visibleChatElements[index - 1].Date;
				prevMsgDate = date.ToLocalTime();
				var curMsgDate = elem.Date.ToLocalTime();

				var newDay = (prevMsgDate.DayOfYear != curMsgDate.DayOfYear) || (prevMsgDate.Year != curMsgDate.Year);

				if (newDay)
				{
					elem.ShowDate(elem.Date);
				}
				else
				{
					elem.HideDate();
				}
			}
		}
	}

	/// <summary>
	/// Sums the element heights and adds 48 px for the show-more button while it is visible.
	/// </summary>
	private void RefreshScrollAreaHeight()
	{
		var areaHeigth = 0f;

		foreach (var elem in visibleChatElements)
		{
			areaHeigth += elem.mContainer.rect.height;
		}

		if (showMoreMessagesButtonContainer.enabled)
		{
			areaHeigth += 48;
		}

		scrollView.areaHeight = areaHeigth;

		scrollView.refreshRect();
	}

	private Coroutine repositionScrollRoutine; // the running RepositionScrollOnBottom, stopped before a new one starts
	/// <summary>
	/// WaitForSeconds(0) still resumes on a later frame, so the new elements' heights are known
	/// before jumping to the bottom and marking comments read.
	/// </summary>
	private IEnumerator RepositionScrollOnBottom()
	{
		yield return new WaitForSeconds(0f);
		scrollView.scrollPosition = new Vector2(0, scrollView.areaHeight - scrollView.getAbsoluteRectNonScaled().height);
		ReadComments();
	}

	/// <summary>
	/// The scroll runs only while the panel is visible and a marker is loaded. A request whose
	/// attachment has no owner, or no block in the loaded list, is dropped. A request for another
	/// marker stays pending until that marker is loaded.
	/// </summary>
	private void ScrollToAttach()
	{
		if (attachToSelect == null)
		{
			return;
		}

		if (!IsVisible)
		{
			return;
		}

		if (markerComponent == null)
		{
			return;
		}

		scrollView.refreshRect();

		var info = Singleton<AttachmentsStorage>.Instance.GetMarker(attachToSelect);

		if (info == null)
		{
			attachToSelect = null;
			return;
		}

		if (info == markerComponent.data)
		{
			var attacheIndx = orderedComments.FindIndex(u => u.msgs.Exists(m => m.GUID == attachToSelect.GUID));

			if (attacheIndx < 0)
			{
				attachToSelect = null;
				return;
			}

			var unions = orderedComments[attacheIndx];

			// Creates every missing block from 10 blocks before the attachment up to the newest
			// uncreated one, so the target and its context have elements, then restripes the whole
			// list.
			var fromCreatingIndx = Mathf.Max(0, attacheIndx - 10);

			var maxNotCreatedIndx = GetMaxNotVisibleIndex();

			if ((maxNotCreatedIndx != -1) && (fromCreatingIndx <= maxNotCreatedIndx))
			{
				var lastScrollAreaHeight = scrollView.areaHeight;
				CreateMessagesAndInsert(0, orderedComments.GetRange(fromCreatingIndx, maxNotCreatedIndx - fromCreatingIndx + 1));
				RefreshDueToNewElements(ref lastScrollAreaHeight);
				RefreshVisibleElementsBackground(0, visibleChatElements.Count - 1, visibleChatElements.Count - 1);
			}

			var attahesElem = unions.attachesElement.GetElem(attachToSelect);

			// Places the attachment at half the view height minus 87 px below the view's top. For
			// example, with a 600 px container it ends up 213 px down.
			var toVertDelta = scrollView.container.rect.height / 2f - 87;

			var elementVertPos = attahesElem.mContainer.getAbsoluteRectNonScaled().y - toVertDelta;

			var scrollViewElemPos = scrollView.getAbsoluteRectNonScaled();

			var dif = elementVertPos - scrollViewElemPos.y;

			var toScrollPos = scrollView.scrollPosition + new Vector2(0, dif);

			scrollView.scrollTo(toScrollPos);

			attachToSelect = null;
		}
	}

	/// <summary>
	/// A comment joins the last block when neither it nor the block's first comment is a markup,
	/// and both share Created and Reporter. A second text or diff comment starts a new block, so a
	/// block holds at most one. For example, attachment, text, text from one reporter at one time
	/// give [attachment, text] and [text]. A null list yields no blocks.
	/// </summary>
	private static List<MessagesUnion> GetMessages(List<Marker.Comment> list)
	{
		if (list == null)
		{
			list = new List<Marker.Comment>();
		}

		var list2 = new List<MessagesUnion>();

		if (!list.Any())
		{
			return list2;
		}

		IComparer<Marker.Comment> cmp = new CommentsByDateAndReporter();

		for (var i = 0; i < list.Count; ++i)
		{
			var next = list[i];

			var isMarkupComment = next is Marker.MarkupsComment;

			var needAddToBlock =
				!isMarkupComment &&
				list2.Any() &&
				!(list2.Last().msgs.First() is Marker.MarkupsComment) &&
				(cmp.Compare(list2.Last().msgs.First(), next) == 0);

			if (needAddToBlock)
			{
				var msgblock = list2.Last().msgs;

				var mergeMessage = (next is Marker.TextComment) || (next is Marker.DiffComment);

				var blockHasMerge = msgblock.Exists(m => (m is Marker.TextComment) || (m is Marker.DiffComment));

				if (mergeMessage && blockHasMerge)
				{
					var ls = new List<Marker.Comment>();
					ls.Add(next);
					var msgUnion = new MessagesUnion(ls);
					list2.Add(msgUnion);
				}
				else
				{
					msgblock.Add(next);
				}
			}
			else
			{
				var ms = new List<Marker.Comment>();
				ms.Add(next);
				var msgUnion = new MessagesUnion(ms);
				list2.Add(msgUnion);
			}
		}

		return list2;
	}

	/// <summary>
	/// One block's comments plus the elements built for them. Each element setter recomputes
	/// IsCreated, which becomes true once any element is assigned.
	/// </summary>
	private class MessagesUnion
	{
		public MessagesUnion() : this(new List<Marker.Comment>())
		{
		}

		public MessagesUnion(List<Marker.Comment> msgs)
		{
			this.msgs = msgs;

			IsCreated = false;
		}

		public List<Marker.Comment> msgs;

		private MarkerChatTextElement _textElement;

		private MarkerChatMarkupElement _markupElement;

		public MarkerAttachmentsElement _attachesElement;

		public MarkerChatTextElement textElement
		{
			get
			{
				return _textElement;
			}
			set
			{
				_textElement = value;
				IsCreated = (_textElement != null) || (_attachesElement != null) || (_markupElement != null);
			}
		}

		public MarkerChatMarkupElement markupElement
		{
			get
			{
				return _markupElement;
			}
			set
			{
				_markupElement = value;
				IsCreated = (_textElement != null) || (_attachesElement != null) || (_markupElement != null);
			}
		}

		public MarkerAttachmentsElement attachesElement
		{
			get
			{
				return _attachesElement;
			}
			set
			{
				_attachesElement = value;
				IsCreated = (_textElement != null) || (_attachesElement != null) || (_markupElement != null);
			}
		}

		public bool IsCreated { get; private set; }
	}

	/// <summary>
	/// Orders comments by Created, then Reporter. 0 means the same moment and the same reporter,
	/// which is what GetMessages and the joins use to group.
	/// </summary>
	public class CommentsByDateAndReporter : IComparer<Marker.Comment>
	{
		public int Compare(Marker.Comment a, Marker.Comment b)
		{
			if (a.Created.CompareTo(b.Created) == 0)
			{
				return a.Reporter.CompareTo(b.Reporter);
			}

			return a.Created.CompareTo(b.Created);
		}
	}

	/// <summary>
	/// ATTACHES is the kind HandleMarkerCommentsAdded checks before joining a new attachment into
	/// the last element.
	/// </summary>
	public enum eChatElement
	{
		ATTACHES,
		TEXT,
		MARKUP
	}
}
