/*
 * Abstract asynchronous builder that must share its object with a GalleryScrollView, which Awake
 * picks up. Start pre-pools 10 element views from the prefab. Connect subscribes Build and
 * CancelBuilding to the controller's rebuild and cancel events and sets the empty message;
 * Disconnect removes both subscriptions.
 */
using UnityEngine;

using ui.common;

namespace ui.screens.gallery.mvc
{
	[RequireComponent (typeof (GalleryScrollView))]
	public abstract class GalleryElemetsBuilder
		: AsynchronousListBuilder
	{
		#region [ unity serialized fields ]

		[SerializeField] protected GalleryElementView elementViewPrefab;

		#endregion

		#region [ properties ]
		
		public abstract string NoElementsMessage { get; }

		public GalleryScrollView Controller { get; private set; }

		#endregion
		
		#region [ unity callbacks]

		protected virtual void Awake ()
		{
			Controller = GetComponent <GalleryScrollView>();
		}

		protected virtual void Start ()
		{
			elementViewPrefab.CreatePool (10);
		}

		#endregion

		#region [ methods ]

		public override void Connect ()
		{
			Controller.RebuildItems += Build;
			Controller.CancelBuilding += CancelBuilding;

			Controller.EmptyGalleryMessage = NoElementsMessage;
		}

		public override void Disconnect ()
		{
			Controller.RebuildItems -= Build;
			Controller.CancelBuilding -= CancelBuilding;
		}

		#endregion
	}
}
