/*
 * Keeps a static table from each ColorSchemeEnum value to a text and a background ColorSet, built
 * from ColorsDef. It also keeps a serialized colorScheme, set in the inspector, that selects an
 * entry of that table.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui
{
	/// <summary>
	/// Base of the uGUI scheme controllers: the colour scheme chosen in the inspector and the
	/// colours of each scheme.
	/// </summary>
	public abstract class SchemeControllerBase : MonoBehaviour
	{
		public class ColorSchemeData
		{
			public ColorSet text;
			public ColorSet background;
		}

		/// <summary>
		/// OnGray uses the same gb_ colours for text and background, and OnBlack does the same with
		/// bb_. Only OnWhite gives its text its own default colour, wb_def_text, while sharing the
		/// hover and disabled colours. Indexing this table with a scheme it lacks throws
		/// KeyNotFoundException.
		/// </summary>
		public static readonly IDictionary<ColorSchemeEnum, ColorSchemeData> colorSchemes = new Dictionary<ColorSchemeEnum, ColorSchemeData>
		{
			{ ColorSchemeEnum.OnGray, new ColorSchemeData {
				text = new ColorSet(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis),
				background = new ColorSet(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis) } },
			{ ColorSchemeEnum.OnWhite, new ColorSchemeData {
				text = new ColorSet(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis),
				background = new ColorSet(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis) } },
			{ ColorSchemeEnum.OnBlack, new ColorSchemeData {
				text = new ColorSet(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis),
				background = new ColorSet(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis) } }
		};

		[SerializeField]
		protected ColorSchemeEnum colorScheme;
	}
}
