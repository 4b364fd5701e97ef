using System;

/// <summary>
/// A text search over a list, fed by the search field of a uGUI panel: active while the field
/// holds text; subclasses decide how an item matches StringRequest.
/// </summary>
public abstract class SearchRequest5<T> : FilterRequest<T>
{
	private readonly SimpleFilterViewImpl5 view;

	public event Action OnFilterValueChanged;

	protected SearchRequest5(SimpleFilterViewImpl5 view, int orderId = 0)
	{
		this.view = view;
		OrderID = orderId;
		if (view != null)
			view.OnFilterValueChanged += FireOnFilterValueChanged;
	}

	public int OrderID { get; set; }

	public string StringRequest
	{
		get { return view == null ? string.Empty : view.Value; }
	}

	public bool IsActive
	{
		get { return !string.IsNullOrEmpty(StringRequest); }
	}

	public abstract bool MatchFilter(T item);

	/// <summary>Makes the filters re-apply the field's current text (after the list changed).</summary>
	public void RefreshValue()
	{
		FireOnFilterValueChanged();
	}

	private void FireOnFilterValueChanged()
	{
		if (OnFilterValueChanged != null)
			OnFilterValueChanged();
	}
}
