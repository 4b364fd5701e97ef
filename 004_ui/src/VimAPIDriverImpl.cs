// Stand-in for the vim API driver (not in this repository): the viewer hands it the folder of its caches at start.
/// <summary>
/// The vim API driver of the viewer: keeps the root folder of the caches it was given.
/// </summary>
public static class VimAPIDriverImpl
{
	public static string CacheRoot { get; private set; }

	public static void SetCacheRootEx(string path)
	{
		CacheRoot = path;
	}
}
