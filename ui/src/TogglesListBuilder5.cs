/// <summary>
/// Binds the reusable item controller to toggle models and ToogleIView5 views, adding no members.
/// </summary>
public class TogglesListBuilder5 : ReusableItemController5<ToggleModel5, ToogleIView5>
{
}
