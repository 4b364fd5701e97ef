/*
 * Decides which rows of a filter list stay visible. With no active search, rows that are not
 * values always pass, and value rows pass only if the user expanded their category. With a search,
 * any row whose name contains the query, ignoring case, passes.
 */
using ui.screens.gallery;

namespace ui.screens.gallery {
    public sealed class GalleryFiltersSearchRequest : SearchRequest<FilterElementModel> {
        public GalleryFiltersSearchRequest(SimpleFilterViewImpl search, int order = 0) : base(search, order) {
        }

        public override bool MatchFilter(FilterElementModel item) {
            ValueOfFilterModel value = item as ValueOfFilterModel;

            bool match = true;
            if (!IsActive) {
                match = value == null || value.Category.ExpandedByUser;
            }
            else {
                match = item.Name.ToLower().Contains(StringRequest.ToLower());
            }
            return match;
        }
    }
}
