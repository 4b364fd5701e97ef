/*
 * Search rule for lists of ToggleStrokeButton. A button passes when its Text() contains the search
 * string, ignoring case, and every button passes when the search is empty.
 */
using UnityEngine;

class ToggleButtonFilterRequest : SearchRequest<ToggleStrokeButton> {

    public ToggleButtonFilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId) {}

    public override bool MatchFilter(ToggleStrokeButton item) {
        if (StringRequest == string.Empty)
            return true;
        return item.Text().ToLower().Contains(StringRequest.ToLower());
    }
}
