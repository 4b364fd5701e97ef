/*
 * Both enums use -1 for None. Default is an alias for Standart (1), and LastHopeOptimizationEnum
 * maps On to 0 and Off to 1.
 */
namespace project.settings
{
    public enum CloudCompresionTypeEnum
    {
        None = -1,
        Low = 0,
        Standart = 1,
        Maximum = 2,
        Default = Standart,
    }

    public enum LastHopeOptimizationEnum
    {
        None = -1,
        Off = 1,
        On = 0,
    }
}
