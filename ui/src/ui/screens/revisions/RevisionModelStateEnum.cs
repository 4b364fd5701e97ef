/*
 * Bit flags that combine, for example Current | Selected is 5.
 */
namespace ui.screens.revisions
{
    [System.Flags]
    public enum RevisionModelStateEnum
    {
        None = 0x00000,
        Current = 0x00001,
        Latest = 0x00002,
        Selected = 0x00004
    }
}
