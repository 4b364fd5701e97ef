public sealed partial class SceneBuilder2
{
    internal partial class HashMapExt
    {
        /// <summary>
        /// Hash for each map's head sentinel, so that every map hashes differently (GetHashCode).
        /// </summary>
        private static int _entryHash;

        /// <summary>
        /// Buckets by key hash; each bucket chains entries through next.
        /// </summary>
        private Entry[] table;

        /// <summary>
        /// Sentinels of the order list (lNext/lPrev): every entry lies between them.
        /// </summary>
        private Entry head;
        private Entry tail;

        /// <summary>
        /// Entries given back by remove and clear, reused by allocEntry (chained through next).
        /// </summary>
        private Entry freeEntryList;

        private int count;
        private int threshold;
        private float _loadFactor;

        /// <summary>
        /// Counts structural changes; nextEntry fails when the map changed since the walk began
        /// (the count then is kept in nextEntryLock).
        /// </summary>
        private int modCount;
        private int nextEntryLock;
    }
}
