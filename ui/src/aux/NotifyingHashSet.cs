/*
 * A HashSet that raises OnCountWasChanged with the new count whenever Add, Remove or Clear changes
 * its size. These members hide rather than override the base ones, so calls through a HashSet<T>
 * reference, and other mutators such as UnionWith, raise nothing.
 */
namespace aux {
    using System;
    using System.Collections.Generic;
    
    public class NotifyingHashSet<T> : HashSet<T> {
        public event Action<int> OnCountWasChanged;

        public new bool Add(T item) {
            var isAdded = base.Add(item);
            if (isAdded) FireOnCountWasChanged();
            return isAdded;
        }
        
        public new void Clear() {
            var oldCount = Count;
            base.Clear();
            // Clear on an already empty set stays silent.
            if (oldCount != Count) FireOnCountWasChanged();
        }
        
        public new bool Remove(T item) {
            var isRemoved = base.Remove(item);
            if (isRemoved)
                FireOnCountWasChanged();
            return isRemoved;
        }

        private void FireOnCountWasChanged() {
            if (OnCountWasChanged != null) OnCountWasChanged(Count);
        }
    }
}
