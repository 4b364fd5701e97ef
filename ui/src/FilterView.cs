/*
 * Contract for views that raise an event when their filter value changes.
 */
using System;

public interface FilterView
{
    event Action OnFilterValueChanged;
}
