using System.Collections.Generic;

/// <summary>
/// Equality comparer for int keys without boxing (dictionaries keyed by finger id, TouchListener).
/// </summary>
public sealed class IntComparer : IEqualityComparer<int>
{
    public static readonly IntComparer Instance = new IntComparer();

    private IntComparer() { }

    public bool Equals(int x, int y) { return x == y; }

    public int GetHashCode(int obj) { return obj; }
}
