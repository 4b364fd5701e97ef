/*
 * Shows one month as a Monday-first grid of 6 rows by 7 day cells. The user can page between
 * months and pick a day, and the pick is reported through OnDaySelected. Awake builds the grid
 * once and wires its clicks. SetView or a prev/next click changes the viewed month and calls
 * RefreshView, which lays out numbers in SetNumbers and then marks today and the selection in
 * RefreshSelected. A language change relabels the weekday headers and redraws the month.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class DayPicker : MonoBehaviour {


	[SerializeField]
	iGUI.iGUIElement container;

	[SerializeField]
	iGUIElementController monthBtn;

	[SerializeField]
	WidthByLabel monthLabel;

	[SerializeField]
	ui.common.ToggleButton prev;

	[SerializeField]
	ui.common.ToggleButton next;

	[SerializeField]
	List<iGUI.iGUIElement> weekLabels;

	[SerializeField]
	Transform linesContainer;

	[SerializeField]
	CalendarLine linePrefab;

	[SerializeField]
	CalendarDigit digitPrefab;

	Color normalDigitColor = ColorsDef.FromInt(0x4d, 0x4d, 0x4d);

	/// <summary>
	/// Column of the viewed month's first day, with Monday as 0. SetNumbers stores it, and the
	/// click handler and GetDigitByDate read it.
	/// </summary>
	int _fromWeekDay;


	DateTime curViewDate;

	List<CalendarLine> lines = new List<CalendarLine>();

	bool isSelected;
	DateTime selectedDay;

	CalendarDigit selectedToday;
	CalendarDigit selectedByUser;




	public event Action<DateTime> OnDaySelected;

	public event Action<DateTime> OnMonthClicked;



	public bool Visible {
		set {
			container.setEnabled(value);
		}
	}





	/// <summary>
	/// Both dates are turned to local time first, and only the year and month of monthAndYear are
	/// used.
	/// </summary>
	public void SetView(DateTime monthAndYear, DateTime selected)
	{
		isSelected = true;
		selectedDay = selected.ToLocalTime();
		curViewDate = monthAndYear.ToLocalTime();
		RefreshView();
	}

	public void SetView(DateTime monthAndYear)
	{
		isSelected = false;
		curViewDate = monthAndYear.ToLocalTime();
		RefreshView();
	}


	void Awake()
	{
		aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;

		RefreshWeekLabels();

		// Six rows of seven always fit a month: the latest start is column 6, and 6 + 31 cells
		// fill 37 places out of 42.
		for (var row = 0; row < 6; row++)
		{
			var line = Instantiate(linePrefab) as CalendarLine;
			line.transform.parent = linesContainer;
			line.GetComponent<iGUI.iGUIElement>().order = row;
			var p = line.transform;
			lines.Add(line);
			for (var col = 0; col < 7; col++)
			{
				var digit = Instantiate(digitPrefab) as CalendarDigit;
				digit.transform.parent = p;
				// Copied per iteration so each click lambda keeps its own cell instead of the
				// loop's shared counter.
				var localrow = row;
				var localcol = col;
				// Columns 5 and 6 are Saturday and Sunday in this Monday-first grid.
				digit.isWeekend = (col >= 5);
				digit.clickCallback += () => HandleClickCallback(localrow, localcol);
				digit.SetOrder(col);
				digit.SetViewState(false, false);
				line.nums.Add(digit);
			}



		}

		monthBtn.clickCallback2 += HandleMonthClicked;
		prev.clickCallback += ShowPrevMonthCallback;
		next.clickCallback += ShowNextMonthCallback;
	}

	void RefreshWeekLabels()
	{
		var culture = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.currentCulture;

		for (var i = 0; i < weekLabels.Count; i++)
		{
			// AbbreviatedDayNames starts at Sunday, so Monday to Saturday come from indexes 1 to 6
			// and Sunday wraps to index 0 in the last slot.
			var index = i+1;
			if (index == 7) index = 0;
			weekLabels[i].label.text = culture.DateTimeFormat.AbbreviatedDayNames[index];
			weekLabels[i].labelColor = (i < 5) ? Color.black : normalDigitColor;
		}
	}

	void HandleOnLanguageWasChanged ()
	{
		RefreshWeekLabels();
		RefreshView();
	}


	void HandleMonthClicked()
	{
		if (OnMonthClicked != null) OnMonthClicked(curViewDate);
	}


	void ShowPrevMonthCallback()
	{
		curViewDate = curViewDate.AddMonths(-1);
		RefreshView();
	}

	void ShowNextMonthCallback()
	{
		curViewDate = curViewDate.AddMonths(1);
		RefreshView();
	}

	void HandleClickCallback (int row, int column)
	{
		// Inverse of the SetNumbers formula: with day 1 at column 2, row 1 column 0 gives 1 + 7 +
		// 0 - 2 = 6.
		selectedDay = new DateTime(curViewDate.Year, curViewDate.Month, 1 + row *7 + column - _fromWeekDay, 12, 0, 0);
		// Kind Local keeps the ToLocalTime call in SetView from shifting the value.
		selectedDay = DateTime.SpecifyKind(selectedDay, DateTimeKind.Local);

		SetView(curViewDate, selectedDay);

		if (OnDaySelected != null) OnDaySelected(selectedDay);
	}




	void RefreshView()
	{
		var first = curViewDate;
		var next = first;
		next = next.AddDays(-next.Day + 1);

		// DayOfWeek counts from Sunday = 0, so subtracting one and wrapping -1 to 6 gives Monday =
		// 0 through Sunday = 6; a Wednesday start lands in column 2.
		int fromWeekDay = (int)next.DayOfWeek - 1;
		if (fromWeekDay == -1)
		{
			fromWeekDay = 6;
		}

		int daysInMonth = DateTime.DaysInMonth(first.Year, first.Month);


		// Must run before RefreshSelected, which finds cells through the _fromWeekDay stored here.
		SetNumbers(fromWeekDay, daysInMonth);


		var culture = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.currentCulture;
		string monthName = first.ToString("MMMM", culture);

		monthLabel.Refresh(string.Format("{0} {1}", monthName, first.Year), 0);

		RefreshSelected();

		if (isSelected)
		{
			// prev gets state 1 when the selected day lies in an earlier month than the view, and
			// next when it lies in a later one.
			prev.CurrentState = ! (selectedDay.Year >= first.Year && (selectedDay.Year != first.Year || selectedDay.Month >= first.Month)) ? 1 : 0;
			this.next.CurrentState = ! (selectedDay.Year <= first.Year && (selectedDay.Year != first.Year || selectedDay.Month <= first.Month)) ? 1 : 0;
		}
		else
		{
			prev.CurrentState = 0;
			this.next.CurrentState = 0;
		}
	}

	void RefreshSelected()
	{
		if (selectedToday != null)
		{
			selectedToday.SetViewState(false, false);
			selectedToday = null;
		}
		if (selectedByUser != null)
		{
			selectedByUser.SetViewState(false, false);
			selectedByUser = null;
		}

		// The first SetViewState flag marks today and the second marks the user's day; both are
		// set when they fall on the same cell.
		if (isSameMonth(DateTime.Today, curViewDate))
		{
			selectedToday = GetDigitByDate(DateTime.Today);
			selectedToday.SetViewState(true, false);
		}

		if (isSelected && isSameMonth(selectedDay, curViewDate))
		{
			selectedByUser = GetDigitByDate(selectedDay);
			if (selectedToday == selectedByUser)
			{
				selectedToday.SetViewState(true, true);
			}
			else
			{
				selectedByUser.SetViewState(false, true);
			}
			
		}
	}

	CalendarDigit GetDigitByDate(DateTime date)
	{

		// Day 15 with a start at column 2 gives index 16, which is row 2, column 2.
		var index = _fromWeekDay + date.Day - 1;

		var linenum = index / 7;
		var num = index % 7;

		return lines[linenum].nums[num];
	}


	bool isSameMonth(DateTime a, DateTime b)
	{
		return a.Year == b.Year && a.Month == b.Month;
	}

	void SetNumbers(int fromWeekDay, int daysInMonth)
	{
		_fromWeekDay = fromWeekDay;

		for (var row = 0; row < lines.Count; row ++)
		{
			for (var col = 0; col < 7; col ++)
			{
				var digit = lines[row].nums[col];
				var number = 1 + row * 7 + col - fromWeekDay;

				// Cells before day 1 or after the month's last day get out-of-range numbers and
				// are hidden.
				digit.Visible = number >= 1 && number <= daysInMonth;

				digit.SetNum(number);
			}
			
		}
	}



	
}
