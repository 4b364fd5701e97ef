/*
 * Lists a project's revisions in a scrolling panel, tracks which revision is the selected one, the
 * current one and the latest one, and lets the user open a revision or make it current. Callers
 * create RevisionModel entries, and ReorderElements sorts them and assigns each one an Order.
 * Entries that pass the search filter are kept in filteredElements, keyed by Order, from highest
 * to lowest. Refresh lays these out 30 units apart and repaints only the rows near the visible
 * scroll window, releasing the views of all other rows. The list is cleared when the panel is
 * disabled or the context changes, and the cached loaded revision is reset whenever the project
 * changes.
 */
using aux;
using iGUI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ralveto.db;
using vim;

namespace ui.screens
{
	[RequireComponent(typeof(iGUIElement))]
	public sealed class RevisionsHistoryPanel: MonoBehaviour
	{
		[SerializeField]
		private ui.common.ListBuilder builder;

		private iGUIElement holder;

		[SerializeField]
		private ui.common.TransparencyAnimation progressIndicator;

		[SerializeField]
		private ui.common.Element panelTitle;

		[SerializeField]
		private ui.common.ToggleButton openRevisionElement;

		[SerializeField]
		private ui.common.Element makeCurrentElement;

		[SerializeField]
		private ui.screens.revisions.RevisionView revisionViewPrefab;

		[SerializeField]
		private iGUIScrollViewExtented scrollView;

		private ui.screens.revisions.IProjectRevisionContext _context = null;
		/// <summary>
		/// long.MinValue marks the loaded revision as not yet computed, and -1 means there is none.
		/// </summary>
		private long _loadedProjectRevision = long.MinValue;

		private ui.screens.revisions.RevisionModel _currentRevision = null;
		private ui.screens.revisions.RevisionModel _latestRevision = null;
		private ui.screens.revisions.RevisionModel _selectedRevision = null;

		/// <summary>
		/// All models, keyed by revision number; filteredElements holds only the visible subset,
		/// keyed by display order.
		/// </summary>
		private IDictionary<long, ui.screens.revisions.RevisionModel> revisions = new SortedList<long, ui.screens.revisions.RevisionModel>();
		private IDictionary<int, ui.screens.revisions.RevisionModel> filteredElements = new SortedList<int, ui.screens.revisions.RevisionModel>(20, new ByOrderDownComparer());

		private IComparer<ui.screens.revisions.RevisionModel> currentComparer = new ByRevisionDownComparer();

		private const float checkScrollInterval = 0.1f;
		private float scrollCurrentTime = 0f;
		/// <summary>
		/// Starts at -1 so that the first scroll check compares against a position no real scroll
		/// offset has.
		/// </summary>
		private float previousScrollPosition = -1f;

		private const float gapY = 60f;

		[SerializeField]
		private SimpleFilterViewImpl searchView;
		private FilterImpl<ui.screens.revisions.RevisionModel> search = new FilterImpl<ui.screens.revisions.RevisionModel>();

		public bool IsVisible
		{
			get
			{
				return holder.enabled;
			}
		}

		private void Awake()
		{
			holder = GetComponent<iGUIElement>();
		}

		private void Start()
		{
			// Pre-creates 20 row views, which models take while they are painted and give back
			// through Release.
			revisionViewPrefab.CreatePool(20);

			var searchFilter = new ui.screens.revisions.RevisionModelSearchRequest(searchView, 0);
			search.ConnectRequest(searchFilter);
			search.OnFilterChanged += OnSearchChanged;

			// Every setter below calls Refresh, so a re-enabled panel starts with no selection and
			// freshly rebuilt rows.
			holder.enableCallback += delegate
			{
				SelectedRevision = null;
				CurrentRevision = null;
				LatestRevision = null;
				SetDefaultEmptyMessage();
				builder.Build();
			};

			LoadedProject.OnProjectWasChanged += delegate(ralveto.Project project)
			{
				LoadedProjectRevision = long.MinValue;
			};

			holder.disableCallback += delegate
			{
				Clear();
			};

			openRevisionElement.clickCallback += OpenRevision;
			makeCurrentElement.clickCallback += MakeCurrent;
		}

		#region Messages
		private void SetLoadingEmptyMessage()
		{
			if (scrollView != null)
			{
				scrollView.NoElementsMessage = UserText.LoadingViewPoints;
			}
		}

		private void SetDefaultEmptyMessage()
		{
			if (string.IsNullOrEmpty(searchView.TextField.Value))
			{
				var prj = LoadedProject.Instance;
				scrollView.NoElementsMessage = string.Format(UserText.YouDontHaveAnyRevisions, prj == null ? string.Empty : prj.Title);
			}
			else
			{
				scrollView.NoElementsMessage = UserText.NoMatchesFound;
			}
		}
		#endregion

		#region Progress indicator
		public void ActivateProgressIndicator()
		{
			SetLoadingEmptyMessage();
			progressIndicator.Transparent = false;
		}

		public void DeactivateProgressIndicator()
		{
			SetDefaultEmptyMessage();
			progressIndicator.Transparent = true;
		}
		#endregion

		public ui.screens.revisions.IProjectRevisionContext Context
		{
			set
			{
				// Assigning the same context is a no-op; a new one first drops every model built
				// for the old one.
				if (ReferenceEquals(_context, value))
				{
					return;
				}
				if (_context != null)
				{
					Clear();
				}
				_context = value;
				if (IsVisible)
				{
					builder.Build();
					Refresh();
				}
			}
			get
			{
				return _context;
			}
		}

		public void OpenRevision()
		{
			if (Context == null)
			{
				return;
			}

			// With nothing selected, or with the latest revision selected, the project is opened
			// with revision -1; otherwise the selected revision number is passed and a view
			// statistic is recorded.
			if (ReferenceEquals(SelectedRevision, LatestRevision) || SelectedRevision == null)
			{
				bool changed = Singleton<ProjectOpener>.Instance.Open(Context.Title, Context.Reference, -1, SelectedRevision == null ? null : SelectedRevision.Version);
				// On success input is blocked unless a message box is showing; on failure the app
				// goes back to the scene screen. MakeCurrent handles its result the same way.
				if (changed)
				{
					if (Singleton<application.logic.FeaturesController>.Instance.CurrentState != application.logic.ScreensEnum.MEASSAGE_BOX)
					{
						UIHelper.IgnoreInput = true;
					}
				}
				else
				{
					Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SCENE_SCREEN;
				}
			}
			else
			{
				Statistics.AddStat(StatActionType.ProjectRevisionView, null);
				bool changed = Singleton<ProjectOpener>.Instance.Open(Context.Title, Context.Reference, (int)SelectedRevision.Revision, SelectedRevision.Version);
				if (changed)
				{
					if (Singleton<application.logic.FeaturesController>.Instance.CurrentState != application.logic.ScreensEnum.MEASSAGE_BOX)
					{
						UIHelper.IgnoreInput = true;
					}
				}
				else
				{
					Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SCENE_SCREEN;
				}
			}
		}

		private void MakeCurrent()
		{
			if (Context == null)
			{
				return;
			}
			// Below version "v4.00" making current is not allowed.
			if (SelectedRevision == null || LatestRevision == null || ralveto.ProjectParams.CompareVersions(LatestRevision.Version, "v4.00") < 0)
			{
				return;
			}

			Statistics.AddStat(StatActionType.ProjectRevisionRevert, null);
			bool changed = Singleton<ProjectOpener>.Instance.MakeCurrent(Context.Reference, Context.Title, (int)SelectedRevision.Revision, SelectedRevision.Version);
			if (changed)
			{
				if (Singleton<application.logic.FeaturesController>.Instance.CurrentState != application.logic.ScreensEnum.MEASSAGE_BOX)
				{
					UIHelper.IgnoreInput = true;
				}
			}
			else
			{
				Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SCENE_SCREEN;
			}
		}

		#region Revision
		/// <summary>
		/// Если проект подключен к ревизии, то вернет ревизию проекта.
		/// Если проект не подключен к ревизии, но может быть сделан текущим без подключения, то вернет ревизию кеша.
		/// </summary>
		private long LoadedProjectOrCacheRevision
		{
			get
			{
				// Falls back to the cache revision only when the project yields -1; for example,
				// with no project loaded and a valid cloud cache at revision 57, the result is 57.
				long projectRevision = LoadedProjectRevision;
				return projectRevision == -1 ? CacheRevision : projectRevision;
			}
		}

		private long LoadedProjectRevision
		{
			get
			{
				// Returns the cached value until Clear or a project change resets the field to
				// long.MinValue.
				if (_loadedProjectRevision != long.MinValue)
				{
					return _loadedProjectRevision;
				}

				var prj = LoadedProject.Instance;
				if (prj == null || Context == null)
				{
					return -1;
				}
				// Projects at v4.00 or later are matched by their bucket and revision; older ones
				// use the values kept from before detaching. A bucket that differs from the
				// context id gives -1.
				if (ralveto.ProjectParams.CompareVersions(prj.Params.version, "v4.00") >= 0)
				{
					if (prj.Params.bucketName != Context.Id)
					{
						return -1;
					}
					try
					{
						if (!long.TryParse(prj.Params.revision, out _loadedProjectRevision))
						{
							return -1;
						}

						return _loadedProjectRevision;
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						return -1;
					}
				}
				else
				{
					if (prj.Params.bucketNameBeforeDetaching != Context.Id)
					{
						return -1;
					}
					try
					{
						if (!long.TryParse(prj.Params.revisionBeforeDetaching, out _loadedProjectRevision))
						{
							return -1;
						}

						return _loadedProjectRevision;
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						return -1;
					}
				}
			}
			set
			{
				_loadedProjectRevision = value;
			}
		}

		private long CacheRevision
		{
			get
			{
				// Only a cloud context with a valid cache has a cache revision; a value that does
				// not parse also gives -1.
				if (Context == null || !Context.IsCloud || !Context.IsCacheValid)
				{
					return -1;
				}
				try
				{
					long revision = -1;
					if (!long.TryParse(Context.CacheRevision, out revision))
					{
						return -1;
					}

					return revision;
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					return -1;
				}
			}
		}

		public ui.screens.revisions.RevisionModel CurrentRevision
		{
			get
			{
				return _currentRevision;
			}
			set
			{
				if (ReferenceEquals(_currentRevision, value))
				{
					return;
				}

				if (_currentRevision != null)
				{
					// XOR clears the Current flag, which the else branch below set when this model
					// became current.
					_currentRevision.State ^= ui.screens.revisions.RevisionModelStateEnum.Current;
				}
				_currentRevision = value;
				if (_currentRevision != null)
				{
					_currentRevision.State |= ui.screens.revisions.RevisionModelStateEnum.Current;
				}

				Refresh();
			}
		}

		public ui.screens.revisions.RevisionModel LatestRevision
		{
			get
			{
				return _latestRevision;
			}
			set
			{
				if (ReferenceEquals(_latestRevision, value))
				{
					return;
				}

				if (_latestRevision != null)
				{
					_latestRevision.State ^= ui.screens.revisions.RevisionModelStateEnum.Latest;
				}
				_latestRevision = value;
				if (_latestRevision != null)
				{
					_latestRevision.State |= ui.screens.revisions.RevisionModelStateEnum.Latest;
				}

				Refresh();
			}
		}

		public ui.screens.revisions.RevisionModel SelectedRevision
		{
			get
			{
				return _selectedRevision;
			}
			set
			{
				if (ReferenceEquals(_selectedRevision, value))
				{
					return;
				}

				if (_selectedRevision != null)
				{
					_selectedRevision.State ^= ui.screens.revisions.RevisionModelStateEnum.Selected;
				}
				_selectedRevision = value;
				if (_selectedRevision != null)
				{
					_selectedRevision.State |= ui.screens.revisions.RevisionModelStateEnum.Selected;
				}

				// The open button shows state 0 when nothing is selected or the latest revision is
				// selected, and state 1 otherwise, matching the two branches of OpenRevision.
				openRevisionElement.CurrentState = (_selectedRevision == null || _selectedRevision == _latestRevision) ? 0 : 1;

				Refresh();
			}
		}
		#endregion

		#region Logic

		private void Clear()
		{
			Release();

			revisions.Clear();
			filteredElements.Clear();
			
			// Scrolling back to the top and zeroing the area height leaves an empty list ready for
			// the next context.
			scrollView.scrollPosition.y = 0;
			scrollView.areaHeight = 0;
			scrollView.refreshRect();
			
			LoadedProjectRevision = long.MinValue;
		}

		private void Release()
		{
			foreach (var pair in revisions)
			{
				var model = pair.Value;
				model.Release();
			}
		}

		public ui.screens.revisions.RevisionModel CreateRevisionModel(ui.screens.revisions.RevisionModel.RawData data)
		{
			// Null data and duplicate revision numbers return null, so callers must check the
			// result before using it.
			if (data == null || revisions.ContainsKey(data.Revision))
			{
				return null;
			}
			var model = new ui.screens.revisions.RevisionModel(data, scrollView, revisionViewPrefab)
			{
				Order = revisions.Count
			};
			model.OnWasSelected += SelectRevision;
			model.OnWasOpened += OpenRevision;
			revisions.Add(model.Revision, model);
			// Whichever model matches the loaded or cached revision is marked current as it is
			// created.
			if (data.Revision == LoadedProjectOrCacheRevision)
			{
				CurrentRevision = model;
			}
			return model;
		}

		public bool RemoveElement(ui.screens.revisions.RevisionModel model)
		{
			if (model == null)
			{
				return false;
			}
			HideElement(model);
			return revisions.Remove(model.Revision);
		}

		public void ReorderElements()
		{
			filteredElements.Clear();
			var models = revisions.Values.ToArray();
			// The comparer sorts by ascending revision, so the newest revision receives the
			// highest Order and, under the descending key comparer, is listed first.
			var ordered = models.OrderBy((model) => model, currentComparer);
			var order = 0;
			foreach (var model in ordered)
			{
				model.Order = order++;
				if (search.PassFilter(model))
				{
					ShowElement(model);
				}
				else
				{
					HideElement(model);
				}
			}
		}
		#endregion


		private void SelectRevision(ui.screens.revisions.RevisionModel model)
		{
			SelectedRevision = model;
		}

		#region Show/Hide logic
		private void ShowElement(ui.screens.revisions.RevisionModel model)
		{
			// Two models with the same Order cannot both be listed; the first one added keeps the
			// slot.
			if (!filteredElements.ContainsKey(model.Order))
			{
				filteredElements.Add(model.Order, model);
			}
		}

		private void HideElement(ui.screens.revisions.RevisionModel model)
		{
			// The model's pooled view is released before the model leaves the list.
			model.Release();
			filteredElements.Remove(model.Order);
		}
		#endregion

		#region Update
		private void Update()
		{
			if (!IsVisible)
			{
				return;
			}
			CheckScrollPosition();
		}

		private void CheckScrollPosition()
		{
			// Polls every 0.1 seconds and repaints only after the scroll offset has moved by 2
			// units or more.
			scrollCurrentTime -= Time.deltaTime;
			if (scrollCurrentTime <= 0f)
			{
				scrollCurrentTime = checkScrollInterval;
				if (Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < 2f)
				{
					return;
				}
				previousScrollPosition = scrollView.scrollPosition.y;
				Refresh();
			}
		}

		public void CenterTheElement(ui.screens.revisions.RevisionModel model)
		{
			if (model == null)
			{
				return;
			}

			var viewRect = scrollView.getAbsoluteRectNonScaled();
			// 30 - height of one element
			// -0.5f*height - center on the element
			var position = (revisions.Count - model.Order) * 30 - viewRect.height * 0.5f;
			position = Mathf.Max(position, 0);
			scrollView.scrollToVertical(position, 0.4f);
		}

		public void Refresh(float scrollPosition)
		{
			if (!IsVisible)
			{
				return;
			}

			SetDefaultEmptyMessage();

			var height = 30 * filteredElements.Count;
			// The window reaches 60 above the scroll offset and 180 below the view's bottom edge,
			// and it is shifted up when it runs past the content. For example, with offset 100,
			// view height 300 and 10 rows (height 300), minY=40 and maxY=520, and a delta of 100
			// moves them to -60 and 420.
			var minY = scrollPosition - gapY;
			var maxY = minY + scrollView.rect.height + gapY * 3f;
			var delta = maxY - gapY * 2f - height;
			if (delta > 0f)
			{
				minY -= delta;
				maxY -= delta;
			}

			float y = 0f;
			float width = scrollView.rect.width;
			foreach (var pair in filteredElements)
			{
				float minElementY = y;
				y += 30;

				var model = pair.Value;
				// Rows lying wholly outside the window give their views back to the pool, and the
				// rest are painted at their top y.
				if (y < minY || minElementY > maxY)
				{
					model.Release();
				}
				else
				{
					model.Repaint(minElementY, width);
				}
			}
			scrollView.areaHeight = y;
			scrollView.refreshRect();
		}

		public void Refresh()
		{
			var title = _context == null ? string.Empty : _context.Title;
			panelTitle.Title = string.Format(UserText.revisionsHistoryTitle, title);
			Refresh(scrollView.scrollPosition.y);

			var prj = LoadedProject.Instance;
			// Make current is interactable only when the loaded project allows SYN_COMMIT, and it
			// is blocked while nothing is selected or the latest revision is selected.
			makeCurrentElement.Interactable = prj != null && prj.IsEnable(Marker.OP.SYN_COMMIT);
			makeCurrentElement.Blocked = SelectedRevision == null || ReferenceEquals(SelectedRevision, LatestRevision);
		}
		#endregion

		#region Search
		private void OnSearchChanged()
		{
			// The filter is reapplied using each model's existing Order, without sorting again.
			foreach (var pair in revisions)
			{
				var pass = search.PassFilter(pair.Value);
				if (!pass)
				{
					HideElement(pair.Value);
				}
				else
				{
					ShowElement(pair.Value);
				}
			}
			Refresh();
		}
		#endregion


		#region Comparers
		/// <summary>
		/// From the latest revision to the earliest revision
		/// </summary>
		private class ByOrderDownComparer: IComparer<int>
		{
			public int Compare(int x, int y)
			{
				// Reversed comparison, so larger order keys come first.
				return y.CompareTo(x);
			}
		}

		/// <summary>
		/// From the earliest revision to the latest
		/// </summary>
		private class ByRevisionDownComparer: IComparer<ui.screens.revisions.RevisionModel>
		{
			public int Compare(ui.screens.revisions.RevisionModel x, ui.screens.revisions.RevisionModel y)
			{
				return x.Revision.CompareTo(y.Revision);
			}
		}
		#endregion
	}
}
