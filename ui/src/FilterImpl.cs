using System;
using System.Collections.Generic;

/// <summary>
/// The filter the lists use: an item passes when every active connected request matches it, asked
/// in order of OrderID. A change of any request raises OnFilterChanged.
/// </summary>
public class FilterImpl<T> : Filter<T>
{
	private readonly List<FilterRequest<T>> requests = new List<FilterRequest<T>>();

	public event Action OnFilterChanged;

	public bool IsActive
	{
		get { return requests.Exists(r => r.IsActive); }
	}

	/// <summary>
	/// The message of the last active request that has its own (a filter panel), else the common
	/// one.
	/// </summary>
	public string NoMatchesFoundMessage
	{
		get
		{
			for (int i = requests.Count - 1; i >= 0; i--)
			{
				if (!requests[i].IsActive)
					continue;
				var property = requests[i].GetType().GetProperty("NoMatchesFoundMessage", typeof(string));
				if (property != null)
					return (string)property.GetValue(requests[i], null);
			}
			return aux.UserText.NoMatchesFound;
		}
	}

	public void ConnectRequest(FilterRequest<T> request)
	{
		if (request == null || requests.Contains(request))
			return;
		requests.Add(request);
		// Stable: requests with the same OrderID keep their connection order.
		var ordered = new List<FilterRequest<T>>(requests);
		requests.Clear();
		foreach (var r in ordered)
		{
			int index = requests.FindLastIndex(x => x.OrderID <= r.OrderID);
			requests.Insert(index + 1, r);
		}
		request.OnFilterValueChanged += FireOnFilterChanged;
		// An inactive request lets every item pass: connecting or disconnecting it changes nothing.
		if (request.IsActive)
			FireOnFilterChanged();
	}

	public void DisconnectRequest(FilterRequest<T> request)
	{
		if (!requests.Remove(request))
			return;
		request.OnFilterValueChanged -= FireOnFilterChanged;
		if (request.IsActive)
			FireOnFilterChanged();
	}

	public bool PassFilter(T item)
	{
		for (int i = 0; i < requests.Count; i++)
		{
			if (requests[i].IsActive && !requests[i].MatchFilter(item))
				return false;
		}
		return true;
	}

	/// <summary>The items that pass, in their order.</summary>
	public List<T> PassFilter(IEnumerable<T> items)
	{
		var result = new List<T>();
		if (items == null)
			return result;
		foreach (var item in items)
		{
			if (PassFilter(item))
				result.Add(item);
		}
		return result;
	}

	/// <summary>The items that do not pass, in their order.</summary>
	public List<T> ExcludeFilter(IEnumerable<T> items)
	{
		var result = new List<T>();
		if (items == null)
			return result;
		foreach (var item in items)
		{
			if (!PassFilter(item))
				result.Add(item);
		}
		return result;
	}

	public void FireOnFilterChanged()
	{
		if (OnFilterChanged != null)
			OnFilterChanged();
	}
}
