/*
 * Holds a named item and its on/off state. Each refresh clears the bound view's handlers, rewires
 * its click to OnClick and redraws the name and state.
 */
using System;

public class ToggleModel5 : ViewModelBase<ToogleIView5>
{
	public bool state;
	public IGotName data;
	
	public ToggleModel5(IGotName data)
	{
		this.data = data;
	}
	
	public event Action OnClick = delegate ()
		{
			return;
		};
	
	public void Refresh()
	{
		RefreshView();
	}

	protected override void RefreshView()
	{
		if (View != null)
		{
			View.ResetEvents();
			View.onClick += delegate()
				{
					OnClick();
				};
			View.Refresh(data.nameStr, state);
		}
	}
}
