/*
 * Abstract base for gallery screens. It wires a close button, a sort combo box, a search field and
 * a swappable builder to the child GalleryScrollView. Awake finds the controller and creates the
 * search request. Start links sorting, installs the filter set, assigns the builder and syncs the
 * combo box. The Builder setter tears down the old builder before connecting the new one.
 * BuildActivated toggles the progress indicator and the empty message. A finished show animation
 * rebuilds the list, while minimizing clears it.
 */
using UnityEngine;

using iGUI;

using aux;

using ui.common;

using application.logic;


using ScreensEnum	= application.logic.ScreensEnum;
using Screen = ui.common.Screen;

namespace ui.screens.gallery.mvc
{
	public abstract class GalleryScreen
		: Screen
	{

		#region [ fields ]

		[SerializeField] private Area	search;
		[SerializeField] protected Area	closeButton;
		
		[SerializeField] protected Element			toolbarProgressElement;
		[SerializeField] protected ExpandableComboBox	orderBy;

		[SerializeField] protected GalleryElemetsBuilder	galleryBuilder;

		[SerializeField] private  	SimpleFilterViewImpl	searchView;
		private FilterRequest<GalleryElementModel>		searchRequest;
		
		protected	FilterImpl<GalleryElementModel>	filterRequestManager
			= new FilterImpl<GalleryElementModel>();

		private GalleryElemetsBuilder			_builder;

		#endregion

		#region [ constructor ]

		protected GalleryScreen () : base ()
		{

		}

		#endregion
		#region [ properties ]

		protected virtual bool ToolbarPassivity
		{
			set
			{
				search.Passive	= value;
				orderBy.Passive	= value;
			}
		}

		#endregion
		#region [ methods ]

		protected virtual void ClearSearch ()
		{
			searchView.TextField.Value = string.Empty;
		}

		#endregion
		#region [ unity callbacks ]

		protected override void Awake ()
		{
			base.Awake ();

			Controller	 = GetComponentInChildren <GalleryScrollView>();

			closeButton.clickCallback	+= Quit;
			// Together with the combo box handler in Start, this keeps the sort selection and the
			// controller synchronised in both directions.
			Controller.SortingTypeChanged	+= SortingTypeChangingHandler;

			searchRequest = new GalleryElementModelSearchRequest (searchView);
		}


		protected override void Start ()
		{
			base.Start ();

			AnimationFinished	+= OnAnimationFinished;

			// A cleared selection is mapped to sorting type -1.
			orderBy.Items.OnSelectedItemChanged += item =>
				Controller.SortingType = item != null ?
					(GalleryScrollView.SortingTypeEnum) item.Id :
					(GalleryScrollView.SortingTypeEnum) (-1);

			// The search request joins the filter set before the set is handed to the controller.
			filterRequestManager.ConnectRequest (searchRequest);

			Controller.Filter = filterRequestManager;
			Builder = galleryBuilder;

			// Runs once so the combo box shows the controller's starting sort order.
			SortingTypeChangingHandler (Controller.SortingType);
		}


		protected virtual void OnAnimationFinished (bool minimized)
		{
			if (!minimized)
				Controller.Rebuild ();
			else
				Controller.ClearView ();
		}

		protected virtual void Quit ()
		{
			Singleton <FeaturesController>.Instance.RevertState ();
		}

		private void SortingTypeChangingHandler (GalleryScrollView.SortingTypeEnum sortingType)
		{
			orderBy.Items.SelectedItemId = (int) sortingType;
		}

		public GalleryScrollView Controller { get; private set; }
		#endregion

		#region [ building ]

		public GalleryElemetsBuilder Builder
		{
			get	{ return _builder; }
			protected set
			{
				if (_builder == value)
					return;
	
				if (_builder != null)
				{
					_builder.Disconnect ();
					_builder.CancelBuilding ();
					_builder.BuildActivated -= BuildActivated;

					// Clears the list so no items built by the old builder remain.
					Controller.Clear ();
				}
			
				Debug.Log ("--------------------------\n" +
				           "  screen change builder: " +
						   _builder + " => " + value);

				_builder = value;
			
				if (_builder != null)
				{
					_builder.Connect ();
					_builder.BuildActivated += BuildActivated;
				}

				// Rebuilds immediately only when visible; otherwise the rebuild happens when the
				// show animation finishes.
				if (Visible)
					Controller.Rebuild ();
			}
		}

		protected virtual void BuildActivated (bool active)
		{
			toolbarProgressElement.setEnabled (active);
			// Shows the loading text while a build runs, then the builder's own no-elements
			// message.
			Controller.EmptyGalleryMessage =
				active ?
				    UserText.Loading :
				    Builder.NoElementsMessage;
		}

		#endregion
	}
}
