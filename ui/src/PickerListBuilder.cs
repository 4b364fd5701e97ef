/*
 * Specializes the reusable item controller for SelectableModel items shown by SelectableView rows.
 */
using UnityEngine;

public class PickerListBuilder : ReusableItemController5<SelectableModel, SelectableView>
{
}
