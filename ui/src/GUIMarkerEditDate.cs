/*
 * Picks a deadline with a day view and a month view that swap visibility. Clicking the month
 * heading in the day view opens the month picker, and choosing a year and month returns to the day
 * view showing that month. Selecting a day stores it in currentDeadline and sets deadlineSelected,
 * and OnDoneClicked reports both through onDone. Reset reports DateTime.MinValue as a change.
 * Refresh loads the current value and resets the pickers to the day view.
 */
using System;
using aux;
using iGUI;
using UnityEngine;

[RequireComponent( typeof( iGUIElement ) )]
public class GUIMarkerEditDate : MonoBehaviour, iEditInfo, IToggleVisibilty
{
	[NonSerialized] public iGUI.iGUIElement container;
	
	[SerializeField] ui.common.Element doneButton;
	[SerializeField] ui.common.Element resetDeadline;
	[SerializeField] ui.common.Element restoreButton;
	[SerializeField] DayPicker dayPicker;
	[SerializeField] MonthPicker monthPicker;
	[SerializeField] iGUILabel deadlineLabel;

	public event Action<bool /*changed*/, DateTime /*deadline*/> onDone;
	public event Action onRestore;
	
	/// <summary>
	/// False means no deadline: the label shows None and done reports false as the changed flag.
	/// </summary>
	bool deadlineSelected;
	DateTime currentDeadline;

	#region Abstract implementation
	
	public bool IsOpen()
	{
		return container.enabled;
	}
	#endregion
	
	public void ToggleView(bool single)
	{
		restoreButton.setEnabled( !single );
	}
	
	void Awake()
	{
		Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
		container = GetComponent<iGUI.iGUIElement>();
		doneButton.clickCallback += OnDoneClicked;
		dayPicker.OnDaySelected += HandleDaySelected;
		dayPicker.OnMonthClicked += HandleOnMonthClicked;
		monthPicker.yearAndMonthSelected += HandleYearAndMonthSelected;
		resetDeadline.clickCallback += OnResetClicked;
		restoreButton.clickCallback += OnRestoreClicked;
	}
	
	void HandleOnLanguageWasChanged()
	{
		RefreshDeadlineLabel();
	}

	void HandleYearAndMonthSelected (int year, int month)
	{
		dayPicker.Visible = true;
		monthPicker.Visible = false;
		
		// The day view opens on the first of the chosen month, and the current deadline is passed
		// along only when one is selected.
		var date = new DateTime( year, month, 1 );
		if( deadlineSelected )
			dayPicker.SetView( date, currentDeadline );
		else
			dayPicker.SetView( date );
	}

	void HandleOnMonthClicked (DateTime day)
	{
		dayPicker.Visible = false;
		monthPicker.Visible = true;

		if( deadlineSelected )
			monthPicker.SetView( day, currentDeadline );
		else
			monthPicker.SetView( day );
	}
	
	void HandleDaySelected (DateTime day)
	{
		deadlineSelected = true;
		currentDeadline = day;
		RefreshDeadlineLabel();
	}			
	
	void OnResetClicked()
	{
		if( onDone != null ) onDone( true, DateTime.MinValue );
	}
	
	void OnRestoreClicked()
	{
		if( onRestore != null ) onRestore();
	}
	
	public void Refresh( DateTime date )
	{
		currentDeadline = date;

		dayPicker.Visible = true;
		monthPicker.Visible = false;
		
		// A date that TypeHelper treats as no deadline opens the view on today rather than on that
		// date.
		if( TypeHelper.IsDeadlineNone( date ) )
		{
			deadlineSelected = false;
			dayPicker.SetView( DateTime.Today );
		}
		else
		{
			deadlineSelected = true;
			dayPicker.SetView( date, date );
		}

		RefreshDeadlineLabel();
	}

	#region iEditInfo implementation
	
	public void ToggleVisible ( bool visible )
	{
		container.setEnabled( visible );
	}
	
	public void ForceClose()
	{
		OnDoneClicked();
	}
	#endregion
	
	void OnDoneClicked()
	{
		if( onDone != null ) onDone( deadlineSelected, currentDeadline );
	}
	
	void RefreshDeadlineLabel()
	{
		if( deadlineSelected )
			deadlineLabel.label.text = GetDateString( currentDeadline );
		else
			deadlineLabel.label.text = "None";
	}
	
	string GetDateString( DateTime date )
	{  
		var localizationImpl = Singleton<Daltalia.Localization.LocalizationImpl>.Instance;
		// The date is converted to local time before its day is taken and compared with today's
		// local date. For example, a deadline one day ahead gives days == -1 and shows Tomorrow,
		// while any other non-today date is formatted with the current culture.
		date = date.ToLocalTime();
		DateTime today = date.Date;  
		DateTime now = DateTime.Now.Date;  
		int days = ( now - today ).Days;  
		
		if( days == 0 )  
			return localizationImpl.Localize( "Today" ); 
		else if( days == -1 )  
			return localizationImpl.Localize( "Tomorrow" ); 
		else  
			return date.ToString( "dd/MMM/yyyy", localizationImpl.currentCulture );
	}
}
