/*
 * Holds the viewer's fixed colours as static readonly fields, built by FromInt from 0 to 255
 * channel values. Several entries reuse others: base_blue feeds bb_def, pickerBlue and the Blue
 * markup colour, and the picker colours feed their markup counterparts. markupColors maps each
 * markup colour type to its display colour.
 */
using System.Collections.Generic;
using markup;
using UnityEngine;

/// <summary>
/// The viewer's palette: the colours of the colour schemes (gb: gray on black, wb: on white,
/// bb: blue), of the markup colours (by ColorTypeEnum) and of the pickers and notices.
/// </summary>
public static class ColorsDef
{
	/// <summary>
	/// Divides each channel by 255 and sets alpha to 1, so FromInt(33, 150, 243) gives about
	/// (0.129, 0.588, 0.953, 1).
	/// </summary>
	public static Color FromInt(int r, int g, int b)
	{
		return new Color(r / 255f, g / 255f, b / 255f, 1f);
	}

	/// <summary>
	/// Static fields initialise in textual order. base_blue must therefore stay above bb_def,
	/// pickerBlue and markupColors, or those would copy the default all-zero colour instead.
	/// </summary>
	public static readonly Color base_blue = FromInt(33, 150, 243);

	public static readonly Color gb_def = FromInt(158, 158, 158);
	public static readonly Color gb_over = FromInt(255, 255, 255);
	public static readonly Color gb_dis = FromInt(97, 97, 97);

	public static readonly Color wb_def = FromInt(255, 255, 255);
	public static readonly Color wb_def_text = FromInt(66, 66, 66);
	public static readonly Color wb_over = FromInt(187, 211, 249);
	public static readonly Color wb_dis = FromInt(189, 189, 189);

	public static readonly Color bb_def = base_blue;
	public static readonly Color bb_over = FromInt(100, 181, 246);
	public static readonly Color bb_dis = FromInt(144, 164, 174);

	public static readonly Color lightBlueInfo = FromInt(227, 242, 253);
	public static readonly Color lightRedInfo = FromInt(255, 235, 238);
	public static readonly Color notificationGreen = FromInt(100, 192, 42);
	public static readonly Color redDeadlineText = FromInt(229, 57, 53);

	public static readonly Color pickerRed = FromInt(244, 67, 54);
	public static readonly Color pickerOrange = FromInt(255, 152, 0);
	public static readonly Color pickerBlue = base_blue;
	public static readonly Color pickerGreen = FromInt(76, 175, 80);
	public static readonly Color pickerViolet = FromInt(156, 39, 176);

	/// <summary>
	/// Only the eleven listed types have entries. Indexing with any other ColorTypeEnum value
	/// throws KeyNotFoundException. readonly fixes only the reference, so an entry changed by any
	/// caller is seen by all.
	/// </summary>
	public static readonly Dictionary<ColorTypeEnum, Color> markupColors = new Dictionary<ColorTypeEnum, Color>
	{
		{ ColorTypeEnum.White, FromInt(255, 255, 255) },
		{ ColorTypeEnum.Red, pickerRed },
		{ ColorTypeEnum.Orange, pickerOrange },
		{ ColorTypeEnum.Yellow, FromInt(255, 235, 59) },
		{ ColorTypeEnum.LightGreen, FromInt(139, 195, 74) },
		{ ColorTypeEnum.Green, pickerGreen },
		{ ColorTypeEnum.LightBlue, FromInt(3, 169, 244) },
		{ ColorTypeEnum.Blue, base_blue },
		{ ColorTypeEnum.Purple, pickerViolet },
		{ ColorTypeEnum.Pink, FromInt(233, 30, 99) },
		{ ColorTypeEnum.Black, FromInt(0, 0, 0) }
	};
}
