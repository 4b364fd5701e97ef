/*
 * Configures the base list controller for associated-file rows: Init stores the scroll view and
 * row prefab, sets an update interval of 0.3 and keeps five extra rows.
 */
using UnityEngine.UI;

public class ImporterAssociatedFileController : ReusableItemController5<ui5.ImporterAssociatedFileModel, ui5.ImporterAssociatedFileView>
{
    public ImporterAssociatedFileController()
    {
    }

    public void Init(ScrollRect scrollView, ui5.ImporterAssociatedFileView itemPrefab)
    {
        this.itemPrefab = itemPrefab;
        this.scrollView = scrollView;
        updateInterval = 0.3f;
        extraRowsCount = 5;
    } 
}
