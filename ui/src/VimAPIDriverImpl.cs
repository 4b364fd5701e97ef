// Stand-in for the vim API driver (not in this repository): the viewer hands it the folder of its caches at start.
/// <summary>
/// The vim API driver of the viewer: nothing here reads the cache folder it is given.
/// </summary>
public static class VimAPIDriverImpl
{
	public static void SetCacheRootEx(string path)
	{
	}
}
