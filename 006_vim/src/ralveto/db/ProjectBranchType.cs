namespace ralveto.db
{
    /// <summary>
    /// Kind of branch of a stored project.
    /// </summary>
    public enum ProjectBranchType
    {
        main,

        viewer,
        editor,
        import,

        cloud, //temporal or working state on cloud or in local cache (chache/cloud)
    }
}
