/*
 * Abstract model for one gallery item. It holds id, title, date, order and visual-state flags, and
 * lazily owns a pooled view and a preview texture. Repaint spawns a view if needed, starts the
 * preview load and pushes all state to the view. Release unloads the content and recycles the
 * view. The View setter subscribes the view to texture and data-change events, so later changes
 * refresh it directly. Content moves from UNLOADED to LOADING to LOADED through LoadContent and
 * OnTextureLoaded. UnloadContent returns it to UNLOADED, and a texture that arrives after that is
 * handed back to the cache.
 */
using System;
using UnityEngine;
using aux;
using application.logic;

namespace ui.screens.gallery.mvc
{
	public abstract class GalleryElementModel
	{

		#region [ enum's ]

		/// <summary>
		/// Bits combine, e.g. Highlighted|Selected is 9; the view reacts only to the Highlighted
		/// bit.
		/// </summary>
		[Flags]
		public enum VisualStateEnum
		{
			None					= 0,
			Highlighted				= 1 << 0,	
			InSelecionMode			= 1 << 1,
			Selectable				= 1 << 2,
			Selected				= 1 << 3,
		}

		/// <summary>
		/// The setters in this class fire only Id, Title and VisualState; the Order,
		/// ModificationDate and Kind setters here raise nothing.
		/// </summary>
		[Flags]
		public enum ChangesEnum
		{
			None					= 0,
			Id						= 1 << 0,
			Title					= 1 << 1,
			ModificationDate		= 1 << 2,
			Order					= 1 << 3,
			VisualState				= 1 << 4,
			Kind					= 1 << 5
		}

		public enum ContentStateEnum
		{
			UNLOADED	= 1,
			LOADING		= 2,
			LOADED		= 3
		}

		#endregion
		#region [ fields ]

		private string _id;
		private string _title;
		private DateTime _modificationDate;
		private int _order;
		private Action<ChangesEnum> _onDataWasChanged;

		private VisualStateEnum _visualState;
		private GalleryScrollView _controller;
		private GalleryElementView _view;
		private readonly GalleryElementView viewPrefab;
		/// <summary>
		/// The enum has no zero member, so the field is initialised explicitly instead of relying
		/// on the default of 0.
		/// </summary>
		private ContentStateEnum _contentState = ContentStateEnum.UNLOADED;

		private Action<ContentStateEnum> _onContentStateWasChanged;

		private Texture _previewTexture;
		private Action<Texture> _onPreviewTextureWasChanged;
		#endregion

		#region [ constructor ]

		public GalleryElementModel (
			GalleryScrollView _controller,
			GalleryElementView _viewPrefab)
		{
			Controller		= _controller;
			this.viewPrefab = _viewPrefab;
		}

		#endregion

		#region [ properties ]

		public abstract bool IsSelectable { get; }

		public virtual string Id
		{
			get { return _id; }
			protected set
			{
				// The equality check means assigning the same value raises no change event.
				if (_id == value)
					return;

				_id = value;

				FierOnDataChanged (ChangesEnum.Id);
			}
		}

		public virtual string Title
		{
			get { return _title; }
			protected set
			{
				if (_title == value)
					return;

				_title = value;

				FierOnDataChanged (ChangesEnum.Title);
			}
		}

		public virtual DateTime ModificationDate
		{
			get { return _modificationDate; }
			protected set
			{
				if (_modificationDate == value)
					return;

				_modificationDate = value;
			}
		}

		/// <summary>
		/// No event is raised, so a new order reaches the view only on the next Repaint.
		/// </summary>
		public virtual int Order
		{
			get { return _order; }
			set
			{
				if (_order == value)
					return;

				_order = value;
			}
		}

		public event Action<ChangesEnum> OnDataWasChanged
		{
			add { _onDataWasChanged += value; }
			remove { _onDataWasChanged -= value; }
		}

		protected void FierOnDataChanged (ChangesEnum changes)
		{
			// Skips the call when there are no subscribers or when the change mask is None.
			if (_onDataWasChanged != null &&
			    changes != ChangesEnum.None
			)
				_onDataWasChanged (changes);
		}

		public VisualStateEnum VisualState
		{
			get { return _visualState; }
			set
			{
				if (_visualState == value)
					return;

				_visualState = value;

				FierOnDataChanged (ChangesEnum.VisualState);
			}
		}

		public GalleryScrollView Controller
		{
			get { return _controller; }
			protected set
			{
				if (_controller == value)
					return;
	
				_controller = value;
			}
		}

		#region [ paging ]

		/// <summary>
		/// The view must exist before LoadContent, because a synchronously returned texture is
		/// pushed to the subscribed view. LoadContent acts only when UNLOADED, so repeated repaints
		/// just reposition and refresh.
		/// </summary>
		public virtual void Repaint (
			float x,    float y)
		{
			if (View == null)
				View = Spawn ();

			LoadContent ();

			View.Refresh (x,y, Order);
			View.Refresh (Title);
			View.Refresh (PreviewTexture);
			View.Refresh (VisualState);			
		}

		public virtual void Release ()
		{
			// Unloading first sets PreviewTexture to null while the view is still subscribed, so
			// the view falls back to its default image before being recycled.
			UnloadContent ();

			View = null;
		}


		/// <summary>
		/// Only Title and VisualState are forwarded; other change flags do not touch the view here.
		/// </summary>
		public virtual void OnDataWasChangedHandler (ChangesEnum changes)
		{
			if (View == null)
				return;

			if ((changes & ChangesEnum.Title) != ChangesEnum.None)
				View.Refresh (Title);

			if ((changes & ChangesEnum.VisualState) != ChangesEnum.None)
				View.Refresh (VisualState);
		}

		public GalleryElementView	View
		{
			get { return _view; }
			protected set
			{
				if (_view == value)
					return;
		
				// Unsubscribes before Reset and Recycle so a pooled view no longer receives this
				// model's events. Reset also drops the click handlers that Spawn attached.
				if (_view != null)
				{
					OnPreviewTextureWasChanged	-= _view.Refresh;
					OnDataWasChanged			-= OnDataWasChangedHandler;

					_view.Reset ();
					_view.Recycle (true);
				}

				_view = value;
			
				if (_view != null)
				{	
					OnPreviewTextureWasChanged	+= _view.Refresh;
					OnDataWasChanged			+= OnDataWasChangedHandler;
				}
			}
		}

		protected virtual GalleryElementView Spawn ()
		{
			GalleryElementView view = viewPrefab.Spawn (
				Controller.transform
			);

			view.IsVisible = true;
			// E.g. Order 7, Id "a", Title "b" gives the name "0007.a - b".
			view.name		= string.Format ("{0:0000}.{1} - {2}",
			                       			 Order, Id, Title);

			// Only unmodified clicks move focus to this item; clicks carrying modifiers are
			// ignored by this handler.
			view.OnWasClicked		+= m => { if (m == EventModifiers.None) Controller.FocusedItem = this; };
			view.OnWasDoubleClicked	+= Action;

			return view;
		}

		#endregion

		#region [ graphic ]

		public ContentStateEnum ContentState
		{
			get { return _contentState; }
			protected set
			{
				if (_contentState == value)
					return;

				_contentState = value;

				if (_onContentStateWasChanged != null)
					_onContentStateWasChanged (_contentState);
			}
		}

		public event Action<ContentStateEnum> OnContentStateWasChanged
		{
			add { _onContentStateWasChanged += value; }
			remove { _onContentStateWasChanged -= value; }
		}

		public Texture PreviewTexture
		{
			get { return _previewTexture; }
			protected set
			{
				if (_previewTexture == value)
					return;

				// The previous texture is returned to the cache through UnUse before it is
				// replaced, including when it is replaced by null.
				if (_previewTexture != null)
					TextureCacheExtension.UnUse (_previewTexture);

				_previewTexture = value;

				if (_onPreviewTextureWasChanged != null)
					_onPreviewTextureWasChanged (_previewTexture);
			}
		}

		public event Action<Texture> OnPreviewTextureWasChanged
		{
			add		{ _onPreviewTextureWasChanged += value; }
			remove	{ _onPreviewTextureWasChanged -= value; }
		}

		protected abstract void RequestPreview (Action<Texture> answer);

		#endregion

		#endregion

		#region [ methods ]

		public abstract void Select ();
		public abstract void Unselect ();
		public abstract void Action ();
		public abstract bool Delete ();

		public abstract void Highlight ();

		public abstract void Unhighlight ();

		protected void LoadContent ()
		{
			// Loading starts only from UNLOADED; a LOADING or LOADED item returns at once.
			if (ContentState != ContentStateEnum.UNLOADED)
				return;

			ContentState = ContentStateEnum.LOADING;

			RequestPreview (OnTextureLoaded);
		}

		#region [ async-load callbacks ]

		private void OnTextureLoaded (Texture texture)
		{
			// LOADING is the normal completion. UNLOADED means UnloadContent ran while the request
			// was pending, so the texture goes straight back to the cache. LOADED means a second
			// callback arrived, which is logged as an error.
			if (ContentState == ContentStateEnum.LOADING)
			{
				ContentState = ContentStateEnum.LOADED;
				PreviewTexture = texture;

				if (PreviewTexture == null)
					Debug.LogWarning ("set null texture for: " + Id);
			}
			else if (ContentState == ContentStateEnum.UNLOADED)
			{
					TextureCacheExtension.UnUse (texture);
			}
			else
				Debug.LogError (Id + " unexpected state: " + ContentState);
		}

		#endregion

		protected void UnloadContent ()
		{
			// State is set to UNLOADED before the texture is cleared, so a still-pending
			// OnTextureLoaded sees UNLOADED and releases what it receives.
			ContentState = ContentStateEnum.UNLOADED;
			PreviewTexture = null;
		}

		#endregion
	}
}
