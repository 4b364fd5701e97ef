/// <summary>
/// Holds global variables to communicate between Host and Client
/// </summary>
static class RevisionHolder
{
    /// <summary>
    /// Shared static value, starting as "0".
    /// </summary>
    public static string revisionN = "0";
}
