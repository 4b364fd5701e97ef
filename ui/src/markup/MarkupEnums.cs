/*
 * Style choices for markup shapes, stored as explicit ints. ColorTypeEnum starts at White = 0, so
 * an unset color defaults to White, while the other enums default to None or Left.
 */
namespace markup
{
    public enum ArrowheadTypeEnum
    {
        None = 0,
        Type1 = 1,
        Type2 = 2,
        Type3 = 3,
        Type4 = 4,
    }

    public enum ColorTypeEnum
    {
        White = 0,
        Red = 1,
        Orange = 2,
        Yellow = 3,
        LightGreen = 4,
        Green = 5,
        LightBlue = 6,
        Blue = 7,
        Purple = 8,
        Pink = 9,
        Black = 10,
    }

    public enum LineTypeEnum
    {
        None = 0,
        Type1 = 1,
        Type2 = 2,
        Type3 = 3,
        Type4 = 4,
        Type5 = 5,
        Type6 = 6,
        Type7 = 7,
        Type8 = 8,
        Type9 = 9,
    }

    /// <summary>
    /// Each OpacityN has the value N/10, for example Opacity70 = 7; None is 0.
    /// </summary>
    public enum OpacityTypeEnum
    {
        None = 0,
        Opacity10 = 1,
        Opacity20 = 2,
        Opacity30 = 3,
        Opacity40 = 4,
        Opacity50 = 5,
        Opacity60 = 6,
        Opacity70 = 7,
        Opacity80 = 8,
        Opacity90 = 9,
        Opacity100 = 10,
    }

    public enum TextAlignmentEnum
    {
        Left = 0,
        Center = 1,
        Right = 2,
    }
}
