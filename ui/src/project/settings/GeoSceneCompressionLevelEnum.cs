namespace project.settings
{
    /// <summary>
    /// The "lCompMethod" value of the scene's light-map settings: High (0, also a missing key) or
    /// Low (1, the lossy compression the scene export uses).
    /// </summary>
    public enum GeoSceneCompressionLevelEnum
    {
        High = 0,
        Low = 1
    }
}
