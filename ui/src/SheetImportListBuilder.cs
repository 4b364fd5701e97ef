/*
 * Binds SheetImportElementModel items to SheetImportElementView rows through
 * ReusableItemController5, adding no members.
 */
using UnityEngine;
using ui5;

public class SheetImportListBuilder : ReusableItemController5<SheetImportElementModel, SheetImportElementView>
{
}
