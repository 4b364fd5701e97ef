/*
 * View model for one selectable value inside a filter category. name holds the raw key, and
 * nameStr holds the display string, which is either the key itself or its localized text,
 * re-resolved and redrawn when the language changes. SetState pushes the new state to the bound
 * view and raises OnStateChanged only when the value actually changes. RefreshView clears the
 * view's handlers before rebinding its click to this model's OnClick.
 */
using System;
using Daltalia.Localization;
using aux;

public class SheetFilterItemModel : ViewModelBase<SheetFilterItemView>, IGotName
{

	private string                                 _showName        = null;
    public  string                                 name;
    public  string                                 nameStr { get { return _showName; } }                         

	private static LocalizationImpl                _localizer       = null;
	/// <summary>
	/// Read from the singleton on first use and then cached for all instances.
	/// </summary>
	private static LocalizationImpl localizer
	{
		get
		{
			if (SheetFilterItemModel._localizer == null)
				SheetFilterItemModel._localizer = Singleton<LocalizationImpl>.Instance;

			return SheetFilterItemModel._localizer;
		}
	}


	#region Events

	public event Action   OnClick                                                                { add { this.onClick += value; } remove { this.onClick -= value; } }

    public event Action   OnStateChanged                                                         { add { this.onStateChanged += value; } remove { this.onStateChanged -= value; } }

	#endregion

    public SheetFilterItemModel(string name, bool localize)
    {
        this.name = name;
        if (localize)
        {
            LocalizeCaption();
            localizer.OnLanguageWasChanged += () =>
            {
                LocalizeCaption();
                RefreshView();
            };
        }
        else
        {
            _showName = name;
        }
    }

    /// <summary>
    /// These start as empty delegates, so they can be invoked without a null check.
    /// </summary>
    private Action onClick = () => { };
    private Action onStateChanged = () => { };


    public bool    state            { get; private set; }
	public void    SetState(bool    state)
	{
		bool     oldState      = this.state;
		this.state   = state;

		this.RefreshView();
		
		if (oldState != state)
		{
			onStateChanged();
		}
	}

    private void LocalizeCaption()
    {
        _showName = localizer.Localize(name);
    }

	protected override void RefreshView()
	{
		if (this.View != null)
		{
			View.ResetEvents();
			View.Refresh(this);
            
			View.onClick +=
				() =>
				{
					onClick();
				};            
		}
	}

}
