/*
 * Matches view points whose name contains the search text, ignoring case by lowering both strings.
 */
namespace ui.panel
{
    public sealed class ViewPointModelSearchRequest : SearchRequest<ViewPointModel>
    {
        public ViewPointModelSearchRequest(SimpleFilterViewImpl search, int order = 0) : base(search, order)
        {
        }

        public override bool MatchFilter(ViewPointModel item)
        {
            return item.Name.ToLower().Contains(StringRequest.ToLower());
        }
    }
}
