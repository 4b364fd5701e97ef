/*
 * Three two-digit text fields for day, month and year. Each field is emptied on focus and rejects
 * text that is not a number. After each change the value is clamped, and a full-length zero
 * becomes 1. CurrentEnteredDate reads the fields as a date in 2000–2099, and Refresh writes a date
 * back through ValueSilent.
 */
using System;
using UnityEngine;
using ui.text;

public class EditDateGUI : MonoBehaviour
{
    [SerializeField] OnelineField dayField;
    [SerializeField] OnelineField monthField;
    [SerializeField] OnelineField yearField;
    [SerializeField] Color inputsColor;

    void Awake()
    {
        ClearOnFocus(dayField);
        ClearOnFocus(monthField);
        ClearOnFocus(yearField);

        // Empty text is allowed so a field can be cleared; anything int.TryParse cannot read is
        // refused.
        dayField.ShouldChangeValue += (old, newValue) => IsNumericOrEmpty(newValue);
        monthField.ShouldChangeValue += (old, newValue) => IsNumericOrEmpty(newValue);
        yearField.ShouldChangeValue += (old, newValue) => IsNumericOrEmpty(newValue);

        dayField.valueChangeCallback += x =>
        {
            // Examples: typing "4" becomes "04", since no two-digit day starts with 4; "45"
            // becomes "31"; "00" becomes "01".
            RestrictValue(x, 3, 31);
            ChangeZeroToOne(x, 2);
        };

        monthField.valueChangeCallback += x =>
        {
            // Examples: "3" becomes "03", "15" becomes "12", "00" becomes "01".
            RestrictValue(x, 2, 12);
            ChangeZeroToOne(x, 2);
        };


        yearField.valueChangeCallback += x =>
        {   // restrict the value to maximum 2 place

            if (x.Value.Length > 2)
            {
                // Only the first two characters are kept: "245" becomes "24".
                x.ValueSilent = x.Value.Substring(0, 2);
            }

            ChangeZeroToOne(x, 2);
        };
    }

    void Start()
    {
        dayField.SetDefaultColor(inputsColor);
        dayField.labelColor = inputsColor;
        monthField.SetDefaultColor(inputsColor);
        monthField.labelColor = inputsColor;
        yearField.SetDefaultColor(inputsColor);
        yearField.labelColor = inputsColor;
    }

    /// <summary>
    /// The entered date (year 20yy); false when a field is empty or the day does not exist in
    /// that month.
    /// </summary>
    public bool CurrentEnteredDate(out DateTime date)
    {
        date = DateTime.MinValue;
        int day, month, year;
        if (!int.TryParse(dayField.Value, out day) || !int.TryParse(monthField.Value, out month) || !int.TryParse(yearField.Value, out year))
            return false;
        // A two-digit year maps into this century: "24" becomes 2024.
        year += 2000;
        // Checking against DaysInMonth makes an impossible date such as 30/02 return false instead
        // of throwing in the DateTime constructor.
        if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
            return false;
        date = new DateTime(year, month, day);
        return true;
    }

    public void Refresh(DateTime date)
    {
        Refresh(date.Day, date.Month, date.Year);
    }

    void Refresh(int day, int month, int year)
    {
        dayField.ValueSilent = day.ToString("00");
        monthField.ValueSilent = month.ToString("00");
        // Example: 2005 is written as "05".
        yearField.ValueSilent = (year - 2000).ToString("00");
    }

    // helper method to limit user input for date
    void RestrictValue(TextControl text, int maxNum, int maxValue)
    {
        if (!string.IsNullOrEmpty(text.Value))
        {
            int val = int.Parse(text.Value);
            // A single digit too large to start a valid two-digit value is padded at once; any
            // larger value is cut to the maximum.
            if (val > maxNum && val < 10)
                text.ValueSilent = val.ToString("00");
            else if (val > maxValue)
                text.ValueSilent = maxValue.ToString();
        }
    }

    // helper method to change 0 to 1 when date is 0
    void ChangeZeroToOne(TextControl current, int len)
    {
        // Waits until the field is full, so a leading "0" can still be followed by another digit.
        if (current.Value.Length >= len)
        {
            int val = int.Parse(current.Value);
            if (val == 0)
            {
                // The last character becomes 1: "00" becomes "01".
                current.ValueSilent = current.Value.Substring(0, current.Value.Length - 1) + "1";
            }
        }
    }

    bool IsNumericOrEmpty(string str)
    {
        if (string.IsNullOrEmpty(str))
            return true;
        int val;
        if (!int.TryParse(str, out val))
            return false;
        return true;
    }

    void ClearOnFocus(OnelineField textField)
    {
        textField.focusCallback += (TextControl text) =>
        {
            text.Value = string.Empty;
            text.ValueSilent = string.Empty;
        };
    }

    /// <summary>
    /// Returns deflt when the text does not parse: TryParse("x", 5) gives 5.
    /// </summary>
    int TryParse(string str, int deflt)
    {
        int x;
        if (!int.TryParse(str, out x))
            x = deflt;

        return x;
    }
}
