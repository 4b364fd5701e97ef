/*
 * One filter criterion with an active flag, item matching, a settable order id and a change event.
 */
using System;

public interface FilterRequest<T>
{
	bool IsActive { get; }

	event Action OnFilterValueChanged;

	bool MatchFilter(T item);

	int OrderID { get; set; }
}
