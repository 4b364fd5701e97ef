/*
 * Shows the twelve months of one year as a 3 by 4 grid, pages by year, and reports a clicked month
 * through yearAndMonthSelected. Awake builds and titles the cells once. SetView, a prev/next click
 * or a month click sets the viewed year and possibly a selection, then calls RefreshView to redraw
 * the year label and the marks. Cell index i stands for month i + 1 throughout.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class MonthPicker : MonoBehaviour
{
	[SerializeField]
	iGUI.iGUIElement container;

	[SerializeField]
	iGUI.iGUILabel yearLabel;

	[SerializeField]
	ui.common.ToggleButton prev;

	[SerializeField]
	ui.common.ToggleButton next;

	[SerializeField]
	Transform linesContainer;

	[SerializeField]
	iGUI.iGUIElement linePrefab;

	[SerializeField]
	CalendarDigit monthPrefab;



	/// <summary>
	/// Only the year of this date is used, for the label and for paging.
	/// </summary>
	DateTime curViewDate;
	bool isSelected;
	/// <summary>
	/// Only its year and month are used, and only while isSelected is true.
	/// </summary>
	DateTime selectedDate;

	List<CalendarDigit> months = new List<CalendarDigit>();

	CalendarDigit todayMonth;
	CalendarDigit selectedMonth;



	public event Action<int,int> yearAndMonthSelected;


	public bool Visible {
		set {
			container.setEnabled(value);
		}
	}



	public void SetView(DateTime viewDate)
	{
		isSelected = false;

		curViewDate = viewDate;
		RefreshView();
	}

	public void SetView(DateTime viewDate, DateTime selectDate)
	{
		isSelected = true;

		curViewDate = viewDate;
		selectedDate = selectDate;
		RefreshView();
	}




	void Awake()
	{
		aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;

		var culture = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.currentCulture;

		var imgindex = 0;

		for (var linenum = 0; linenum < 3; linenum++)
		{
			var line = Instantiate(linePrefab) as iGUI.iGUIElement;
			line.transform.parent = linesContainer;
			line.order = linenum;
			var p = line.transform;

			for (var col = 0; col < 4; col++)
			{
				var digit = Instantiate(monthPrefab) as CalendarDigit;
				digit.transform.parent = p;
				var localk = imgindex;
				digit.clickCallback += () => HandleClickCallback(localk);
				digit.SetOrder(col);
				// The fixed year only supplies a date for the culture's abbreviated month name;
				// imgindex 0 to 11 gives months 1 to 12.
				var dt = new DateTime(2015, imgindex+1, 1);
				digit.SetTitle(dt.ToString("MMM", culture));
				digit.SetViewState(false, false);
				months.Add(digit);
				imgindex ++;
			}
		}

		prev.clickCallback += ShowPrevMonthCallback;
		next.clickCallback += ShowNextMonthCallback;
	}

	void HandleOnLanguageWasChanged ()
	{
		// Before Awake has built all twelve cells there is nothing to relabel.
		if (months.Count != 12)
		{
			return;
		}

		var culture = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.currentCulture;

		for (var linenum = 0; linenum < 12; linenum++)
		{
			var dt = new DateTime(2015, linenum+1, 1);

			months[linenum].SetTitle(dt.ToString("MMM", culture));
		}
	}
	
	void ShowPrevMonthCallback()
	{
		curViewDate = curViewDate.AddYears(-1);
		RefreshView();
	}

	void ShowNextMonthCallback()
	{
		curViewDate = curViewDate.AddYears(1);
		RefreshView();
	}

	void HandleClickCallback(int mIndex)
	{
		// The selection is the first day of the clicked month in the viewed year, so index 2 gives
		// month 3.
		var selected = new DateTime(curViewDate.Year, mIndex+1, 1);

		SetView(curViewDate, selected);

		if (yearAndMonthSelected != null)
			yearAndMonthSelected(selected.Year, selected.Month);
	}



	void RefreshView()
	{
		yearLabel.label.text = curViewDate.Year.ToString();

		// Clears the previous refresh's marks before placing new ones, so paging never leaves
		// stale highlights.
		if (selectedMonth != null)
		{
			selectedMonth.SetViewState(false, false);
			selectedMonth = null;
		}
		if (todayMonth != null)
		{
			todayMonth.SetViewState(false, false);
			todayMonth = null;
		}

		// Today's month is marked only when the viewed year is the current one; a selected month
		// equal to it gets both flags.
		if (curViewDate.Year == DateTime.Today.Year)
		{
			todayMonth = months[DateTime.Today.Month-1];
			todayMonth.SetViewState(true, false);
		}

		if (isSelected && curViewDate.Year == selectedDate.Year)
		{
			selectedMonth = months[selectedDate.Month-1];
			if (selectedMonth == todayMonth)
			{
				selectedMonth.SetViewState(true, true);
			}
			else
			{
				selectedMonth.SetViewState(false, true);
			}
		}

		if (isSelected)
		{
			// prev gets state 1 when the selected year is before the viewed year, and next when it
			// is after; with no selection both stay 0.
			prev.CurrentState = selectedDate.Year >= curViewDate.Year ? 0 : 1;
			next.CurrentState = selectedDate.Year <= curViewDate.Year ? 0 : 1;
		}
		else
		{
			prev.CurrentState = 0;
			next.CurrentState = 0;
		}
	}
}
