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

        // other spellings of the same branches in the callers
        none = -1,
        trunk = main, MAIN = main, Truck = main,
        IMPORTED = import,
        local = editor, LOCAL = editor, wip = editor, work = editor,
        COMMIT = cloud, INT = cloud,
        revisiondelta = cloud + 1,
        BRANCH_DIFF,
        TeamDevelopmentImports,
    }
}
