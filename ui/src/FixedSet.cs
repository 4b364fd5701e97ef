using System.Collections.Generic;

/// <summary>
/// A sorted set of a fixed pool: items are kept in the comparer's order (for the scene's objects:
/// nearest to the camera first) without repeats, at most maxCount of them (-1: no limit; the last
/// ones in the order are dropped). The pool holds room for capacity items until FreePool. Adding
/// and clearing are safe from several threads; an enumerator walks a copy taken when it was made.
/// </summary>
public sealed class FixedSet<T>
{
	private readonly IComparer<T> comparer;
	private readonly int maxCount;
	private List<T> items;

	public FixedSet(IComparer<T> comparer, int capacity, int maxCount)
	{
		this.comparer = comparer;
		this.maxCount = maxCount;
		items = new List<T>(capacity > 0 ? capacity : 0);
	}

	public int Count
	{
		get { lock (items) return items.Count; }
	}

	public void Add(T item)
	{
		lock (items)
		{
			int index = items.BinarySearch(item, comparer);
			if (index >= 0)
				return;
			index = ~index;
			if (maxCount >= 0 && index >= maxCount)
				return;
			items.Insert(index, item);
			if (maxCount >= 0 && items.Count > maxCount)
				items.RemoveAt(items.Count - 1);
		}
	}

	public void Clear()
	{
		lock (items)
			items.Clear();
	}

	/// <summary>
	/// Gives the pool's memory back; the set stays usable.
	/// </summary>
	public void FreePool()
	{
		lock (items)
		{
			items.Clear();
			items.TrimExcess();
		}
	}

	public Enumerator GetEnumerator()
	{
		lock (items)
			return new Enumerator(items.ToArray());
	}

	public sealed class Enumerator
	{
		private readonly T[] snapshot;
		private int index = -1;

		internal Enumerator(T[] snapshot)
		{
			this.snapshot = snapshot;
		}

		public T Current
		{
			get { return snapshot[index]; }
		}

		public bool MoveNext()
		{
			if (index + 1 >= snapshot.Length)
				return false;
			index++;
			return true;
		}

		public void Reset()
		{
			index = -1;
		}
	}
}
