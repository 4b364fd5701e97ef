namespace vim
{   
    /// <summary>
    /// Combinable bit flags for how a marker view is shown; None is zero.
    /// </summary>
    public enum SMarkerViewFlags
    {
        None = 0,
        Isolate = 1 << 0,
        SectionBox = 1 << 1,
        Transparent = 1 << 2,
        UpdateCamera = 1 << 3,
    }

    /// <summary>
    /// Same members as cytatec.ComponentType but in another namespace with different casing.
    /// </summary>
    public enum ComponentType
    {
        Props,
        Pos,
        Light,
        Materials
    }

}
