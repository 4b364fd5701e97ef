/*
 * Binds name models to name views; all of its behaviour comes from the generic base.
 */
using UnityEngine;
using UnityEngine.UI;
using ui;

public class NamesListBuilder : ReusableItemController5<SelectNameModel, SelectNameView>
{

}
