using System;

/// <summary>
/// A text search over a list, fed by the search field of an iGUI panel: active while the field
/// holds text; subclasses decide how an item matches StringRequest.
/// </summary>
public abstract class SearchRequest<T> : FilterRequest<T>
{
	private readonly Func<string> value;

	public event Action OnFilterValueChanged;

	protected SearchRequest(SimpleFilterViewImpl view, int orderId = 0)
		: this(view, () => view.Value, orderId)
	{
	}

	/// <summary>A search fed by any filter view whose current text value returns.</summary>
	protected SearchRequest(FilterView view, Func<string> value, int orderId)
	{
		this.value = view == null ? null : value;
		OrderID = orderId;
		if (view != null)
			view.OnFilterValueChanged += FireOnFilterValueChanged;
	}

	public int OrderID { get; set; }

	public string StringRequest
	{
		get { return value == null ? string.Empty : value(); }
	}

	public bool IsActive
	{
		get { return !string.IsNullOrEmpty(StringRequest); }
	}

	public abstract bool MatchFilter(T item);

	protected void FireOnFilterValueChanged()
	{
		if (OnFilterValueChanged != null)
			OnFilterValueChanged();
	}
}
