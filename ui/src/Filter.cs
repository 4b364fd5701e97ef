/*
 * Filter contract: it connects and disconnects filter requests, reports whether it is active,
 * tests items, and announces changes through OnFilterChanged.
 */
using System;

public interface Filter<T>
{
	bool IsActive { get; }

	string NoMatchesFoundMessage { get; }

	void ConnectRequest(FilterRequest<T> request);

	void DisconnectRequest(FilterRequest<T> request);

	bool PassFilter(T item);

	event Action OnFilterChanged;

	void FireOnFilterChanged();
}
