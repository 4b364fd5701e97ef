/*
 * Settings enums that mostly reserve -1 as None for an unset value. Navigation3dConnexionModeEnum
 * has no None member, and ServerModeEnum's default value is Production.
 */
using System;

namespace settings
{
    public enum UnitsEnum
    {
        None = -1,
        Feets = 0,
        Meters = 1,
        Millimeters = 2,
    }


    public enum RenderResolutionEnum
    {
        None = -1,
        Native = 0,
        DownScale2x = 1,
        DownScale4x = 2,
        DownScale1_5x = 3
    }

    public enum QualityLevel
    {
        None = -1,
        Fastest = 0,
        Fast = 1,
        Simple = 2,
        Good = 3,
        Beautiful = 4,
        Fantastic = 5,
    }

    public enum NavigationModeEnum
    {
        None = -1,
        Game = 0,
        Revit = 1,
        SketchUp = 2,
        Hybrid = 3,
        Naviswork = 4,
    }


    /// <summary>
    /// Values are sparse, for example English = 10 and Russian = 30, so they cannot be used as list
    /// indices.
    /// </summary>
    public enum SupportedLanguageEnum
    {
        None = -1,
        Chinese = 6,
        English = 10,
        French = 14,
        German = 15,
        Japanese = 22,
        Portuguese = 28,
        Russian = 30,
        Spanish = 34
    }

    /// <summary>
    /// Cloud equals Production (0), so the two compare equal and cannot be told apart once stored.
    /// </summary>
    public enum ServerModeEnum
    {
        Production = 0,
        Enterprise = 1,
        Cloud = Production
    }

    public enum Navigation3dConnexionModeEnum
    {
        Object = 0,
        Camera = 1,
        Target = 2,
        Helicopter = 3
    }
}
