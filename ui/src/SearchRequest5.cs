/// <summary>
/// A text search over a list, fed by the search field of a uGUI panel (see SearchRequest).
/// </summary>
public abstract class SearchRequest5<T> : SearchRequest<T>
{
	protected SearchRequest5(SimpleFilterViewImpl5 view, int orderId = 0)
		: base(view, () => view.Value, orderId)
	{
	}

	/// <summary>Makes the filters re-apply the field's current text (after the list changed).</summary>
	public void RefreshValue()
	{
		FireOnFilterValueChanged();
	}
}
