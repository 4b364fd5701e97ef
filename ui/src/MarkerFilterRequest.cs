/*
 * Filter requests for marker lists. The two search requests match a marker when its Id or its
 * non-null title contains the request string, ignoring case. The custom request leaves every
 * decision to a predicate it is given.
 */
using System;
using aux;

internal class MarkerFilterRequest : SearchRequest<MarkerElement2> {
    public MarkerFilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId)
    {}
    public override bool MatchFilter(MarkerElement2 item)
    {
        // An inactive search lets every item through.
        if (!IsActive)
        {
            return true;
        }
        var m = item.markerComponent.data;
        var searchString = StringRequest.ToLower();
        // Only the search string and the title are lowered; the Id is plain digits. For example,
        // "12" matches Id 312, and "bug" matches the title "Bug report".
        return m.Id.ToString().Contains(searchString) || TypeHelper.notNullTitle(m).ToLower().Contains(searchString);
    }
}

internal class CustomMarkerFilterRequest : FilterRequest<MarkerElement2>
{
    public int OrderID { get; set; }
    private Func<MarkerElement2, bool> checker;

    public CustomMarkerFilterRequest(Func<MarkerElement2, bool> checker)
    {
        this.checker = checker;
    }

    /// <summary>
    /// The request is always active, so MatchFilter always calls the checker; nothing here raises
    /// OnFilterValueChanged.
    /// </summary>
    public bool IsActive { get { return true; } }

    public event Action OnFilterValueChanged = delegate { };

    public bool MatchFilter(MarkerElement2 item)
    {
        return checker(item);
    }
}

internal class SheetMarkerFilterRequest : SearchRequest<SheetMarkers.SheetMarker>
{
    public SheetMarkerFilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId)
    { }

    public override bool MatchFilter(SheetMarkers.SheetMarker item)
    {
        if (!IsActive)
        {
            return true;
        }
        var m = item.comp.data;
        var searchString = StringRequest.ToLower();
        return m.Id.ToString().Contains(searchString) || TypeHelper.notNullTitle(m).ToLower().Contains(searchString);
    }
}
