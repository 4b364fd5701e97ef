using System;

/// <summary>
/// Shows a text field's value as a percentage ("40" reads "40%").
/// </summary>
public sealed class PercentFormatter : IFormatProvider, ICustomFormatter
{
	public object GetFormat(Type formatType)
	{
		return formatType == typeof(ICustomFormatter) ? this : null;
	}

	public string Format(string format, object arg, IFormatProvider formatProvider)
	{
		string text = arg == null ? string.Empty : arg.ToString();
		return text.Length == 0 || text.EndsWith("%") ? text : text + "%";
	}
}
