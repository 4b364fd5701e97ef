/*
 * Abstract Unity component for one gallery tile, wrapping the MultistateButton and ScaleAnimation
 * on its own object. Awake forwards plain clicks, detailed clicks and double clicks to its own
 * events. The model calls the Refresh overloads to push position, order, title, preview and visual
 * state. Reset blanks the tile and drops all click handlers before pool reuse.
 */
using System;

using UnityEngine;

using iGUI;

using aux;

using ui.common;



namespace ui.screens.gallery.mvc
{
	/// <summary>
	/// Guarantees that the GetComponent calls in Awake find both components.
	/// </summary>
	[RequireComponent (typeof (MultistateButton), typeof (ScaleAnimation))]
	public abstract class GalleryElementView : MonoBehaviour
	{
		#region [ fields ]

		[SerializeField] private Element titleElement;
		[SerializeField] private Texture defaultPreviewImage;
		[SerializeField] private iGUIImage previewElement;

		private ScaleAnimation deleteAnimation;

		private Action<EventModifiers> _onWasClicked;
		private Action _onWasDoubleClicked;
		#endregion

		#region [ properties ]

		protected MultistateButton Holder { get; private set; }
		public event Action<EventModifiers> OnWasClicked
		{
			add { _onWasClicked += value; }
			remove { _onWasClicked -= value; }
		}

		public event Action OnWasDoubleClicked
		{
			add { _onWasDoubleClicked += value; }
			remove { _onWasDoubleClicked -= value; }
		}

		public float Y
		{
			get { return Holder.positionAndSize.y; }
		}

		public float Height
		{
			get { return Holder.positionAndSize.height; }
		}

		public bool IsVisible
		{
			get { return Holder.enabled; }
			set { Holder.enabled = value;}
		}

		#endregion
		#region [ constructor ]

		protected GalleryElementView ()
		{
		}

		#endregion

		#region [ unity callbacks ]

		protected virtual void Awake ()
		{
			Holder = GetComponent <MultistateButton>();
			deleteAnimation = GetComponent <ScaleAnimation>();

			// A plain click reports EventModifiers.None, while a detailed click passes the real
			// modifiers. Each lambda reads the handler field at call time, so it sees subscribers
			// added later.
			Holder.clickCallback		+= () => { if (_onWasClicked != null) _onWasClicked (EventModifiers.None); };
			Holder.clickCallbackWithDetails	+= e => { if (_onWasClicked != null) _onWasClicked (e.Modifiers); };
			Holder.doubleClickCallback	+= () => { if (_onWasDoubleClicked != null) _onWasDoubleClicked (); };
		}

		public virtual void Reset ()
		{
			Holder.transform.parent = null;
			Holder.enabled = false;
			Holder.CurrentState = 0;
			Holder.order = 0;
			Holder.positionAndSize.x = 0;
			Holder.positionAndSize.y = 0;
			titleElement.Title = "non initialized";
			previewElement.image = defaultPreviewImage;
			deleteAnimation.Reset ();

			// Required because each reuse through Spawn adds fresh handlers; without this, an
			// earlier model would still react to clicks.
			_onWasClicked		= null;
			_onWasDoubleClicked	= null;
		}

		#endregion

		#region [ callbacks ]

		/// <summary>
		/// Attaches a one-shot AnimationFinished handler that removes itself and then reports true,
		/// whatever value the animation passes. Setting OriginalState is what that handler waits
		/// on.
		/// </summary>
		public virtual void Delete (Action <bool> callback)
		{		
			Action <bool> unsubscriber
				= null;

			unsubscriber = value =>
			{
				deleteAnimation.AnimationFinished -= unsubscriber;
				callback (true);
			};

			deleteAnimation.AnimationFinished += unsubscriber;
			deleteAnimation.OriginalState = true;
		}

		#endregion

		#region [ updaters ]
	
		public void Refresh (float x, float y, int order)
		{
			Holder.positionAndSize.x = x;
			Holder.positionAndSize.y = y;
			Holder.order = order;
		}

		public virtual void Refresh (GalleryElementModel.VisualStateEnum state)
		{
			// Only the Highlighted bit matters: it maps to button state 1, and every other
			// combination, Selected included, maps to 0.
			Holder.CurrentState =
				(state & GalleryElementModel.VisualStateEnum.Highlighted) == GalleryElementModel.VisualStateEnum.None ?
				0		:
				1;
		}

		public virtual void Refresh (Texture preview)
		{
			// A null preview falls back to defaultPreviewImage.
			previewElement.image =
				preview == null ?
				defaultPreviewImage :
				preview;
		}

		public virtual void Refresh (string title)
		{
			titleElement.Title = title;
		}

		#endregion
	}
}
