/// <summary>
/// Picker over integer sizes shown with SizeToggle items; adds nothing to GUIPicker.
/// </summary>
public class GUISizePicker : GUIPicker<int,SizeToggle>
{
}
