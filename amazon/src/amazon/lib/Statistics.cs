namespace amazon.lib
{
    /// <summary>
    /// What the scene loads and commits moved, per operation and category (objects and bytes),
    /// written to the log.
    /// </summary>
    public class Statistics
    {
        public static readonly Statistics Instance = new Statistics();

        public void Add(string key, string category, int objects, long size)
        {
            Log.Write("Statistics {0} {1}: {2} objects, {3} bytes", key, category, objects, size);
        }
    }
}
