/*
 * Case-insensitive substring search of each item's title against the search view's text; an
 * inactive request matches everything, and while active an item with no title never matches.
 */
namespace ui.screens.gallery.mvc
{

	public class GalleryElementModelSearchRequest
		: SearchRequest <GalleryElementModel>
	{
		public GalleryElementModelSearchRequest (
			SimpleFilterViewImpl view,
			int orderId = 0
		) : base (
			view, orderId
		)
		{
		}

		public override bool MatchFilter (GalleryElementModel item)
		{
			if (!IsActive)
				return true;

			if (string.IsNullOrEmpty (item.Title))
				return false;

			return item.Title.ToLower ().Contains (StringRequest.ToLower ());
		}
	}
}
