/*
 * Matches level rows whose Name contains the search text, ignoring case. An inactive request
 * matches every row.
 */
using UnityEngine;
using OutlinedStringArrayViewModel = iGUI.AbstractStringArrayViewModel<iGUI.iGUIOutlinedLabel>;

class LevelFilterRequest : SearchRequest<LevelElement> {
    public LevelFilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId) { }

    public override bool MatchFilter(LevelElement item) {
        if (!IsActive)
            return true;

        return item.Name.ToLower().Contains(StringRequest.ToLower());
    }
}
