using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ui.common
{
	/// <summary>
	/// Applies the color and font schemes to the style controller.
	/// </summary>
	[ExecuteInEditMode]
	[RequireComponent(typeof(StyleController))]
	public sealed class SchemeController : MonoBehaviour
	{
		/// <summary>
		/// Color scheme holders.
		/// </summary>
		private class ColorSchemeData
		{
			public ColorSet text;
			public ColorSet background;
		}

		/// <summary>
		/// Color schemes by their identifiers.
		/// </summary>
		private static IDictionary<ColorSchemeEnum, ColorSchemeData> colorSchemes;

		/// <summary>
		/// The table is built once for all instances; a scheme missing from it leaves colours as
		/// they are.
		/// </summary>
		static SchemeController ()
		{
			colorSchemes = new Dictionary<ColorSchemeEnum, ColorSchemeData>{
				{ ColorSchemeEnum.GrayBlack,  new ColorSchemeData {
					text =       new ColorSet(ColorsDef.gb_def,      ColorsDef.gb_over,  ColorsDef.gb_dis), 
					background = new ColorSet(ColorsDef.gb_def,      ColorsDef.gb_over,  ColorsDef.gb_dis)
				}},
				{ ColorSchemeEnum.WhiteBlack, new ColorSchemeData { 
					text =       new ColorSet(ColorsDef.wb_def_text, ColorsDef.wb_over,  ColorsDef.wb_dis), 
					background = new ColorSet(ColorsDef.wb_def,      ColorsDef.wb_over,  ColorsDef.wb_dis)
				}},
				{ ColorSchemeEnum.BlueBlue,   new ColorSchemeData {
					text =       new ColorSet(ColorsDef.bb_def,      ColorsDef.bb_over,  ColorsDef.bb_dis), 
					background = new ColorSet(ColorsDef.bb_def,      ColorsDef.bb_over,  ColorsDef.bb_dis)
				}}
			};
		}

		private StyleController styleController;

		[SerializeField]		
		private ColorSchemeEnum colorScheme;

		[SerializeField]
		private FontSchemeEnum fontScheme;

		void Awake()
		{
			styleController = GetComponent<StyleController>();
		}

		void Start()
		{
			Apply();
		}

		/// <summary>
		/// Raises the validate event.
		/// </summary>
		void OnValidate()
		{
			// Runs in the editor whenever a serialized field changes, so schemes preview without
			// play mode.
			Apply();
		}

		/// <summary>
		/// Apply this instance.
		/// </summary>
		public void Apply()
		{
			// OnValidate can run before Awake has fetched the controller; in that case nothing is
			// applied.
			if (styleController == null) {
				return;
			}

			ApplyColorScheme(colorScheme);
			ApplyFontScheme(fontScheme);
		}
		
		/// <summary>
		/// Gets the color scheme.
		/// </summary>
		/// <value>The color scheme.</value>
		public ColorSchemeEnum ColorScheme
		{
			// Read-only, so the colour scheme can only be changed in the inspector.
			get { return colorScheme;  }
		}

		/// <summary>
		/// Gets or sets the font scheme.
		/// </summary>
		/// <value>The font scheme.</value>
		public FontSchemeEnum FontScheme
		{
			get { return fontScheme; }
			set {
				// Only a real change reapplies both schemes.
				if (fontScheme == value) {
					return;
				}
				fontScheme = value;
				Apply();
			}
		}

		/// <summary>
		/// Applies the color scheme.
		/// </summary>
		/// <param name="scheme"></param>
		private void ApplyColorScheme( ColorSchemeEnum scheme )
		{
			var data = DetermineColors(scheme);
			if (data == null) {
				return;
			}

			styleController.UpdateColors( data.background, data.text );
		}
		
		/// <summary>
		/// Applies the font scheme.
		/// </summary>
		/// <param name="scheme"></param>
		private void ApplyFontScheme( FontSchemeEnum scheme )
		{
			var data = DetermineFont(scheme);
			// A null font marks an unknown scheme, and then the current font is left untouched.
			if (data.Key == null) {
				return;
			}

			styleController.UpdateFont( data.Key, data.Value );
		}
		
		/// <summary>
		/// Determines the font.
		/// </summary>
		/// <remarks>
		/// Returns as invalid font in case of any error.
		/// </remarks>
		/// <returns>The font.</returns>
		/// <param name="scheme">Scheme.</param>
		private static KeyValuePair<Font, int> DetermineFont( FontSchemeEnum scheme )
		{
			switch( scheme )
			{
				case FontSchemeEnum.FontLight14:   return new KeyValuePair<Font, int>(
					FontsDef.RobotoLight, FontsDef.FontSize14);
				case FontSchemeEnum.FontRegular14: return new KeyValuePair<Font, int>(
					FontsDef.RobotoRegular, FontsDef.FontSize14);
				case FontSchemeEnum.FontMedium13:  return new KeyValuePair<Font, int>(
					FontsDef.RobotoMedium, FontsDef.FontSize13);
				case FontSchemeEnum.FontMedium14:  return new KeyValuePair<Font, int>(
					FontsDef.RobotoMedium, FontsDef.FontSize14);
				// The null/0 pair is the "invalid" result the caller checks for.
				default: return new KeyValuePair<Font, int>(null, 0);
			}
		}

		/// <summary>
		/// Determines the colors.
		/// </summary>
		/// <returns>The colors.</returns>
		/// <param name="scheme">Scheme.</param>
		private static ColorSchemeData DetermineColors( ColorSchemeEnum scheme )
		{
			// Returns null for an unmapped scheme instead of throwing.
			if (!colorSchemes.ContainsKey(scheme)) {
				return null;
			}
			return colorSchemes[scheme];
		}
	}
}
