/*
 * Exposes the viewpoints, sheets, sheet category, image options path and sheet extension that a
 * plans exporter reads.
 */
namespace ralveto
{
    public interface IPlansExporter
    {
        vim.SViewPoints Viewpoints { get; }
        vim.SSheets Sheets { get; }

        string SheetCategoryName { get; }
        string ImageOptionsFilePath { get; }
        string SheetExt { get; }
    }
}
