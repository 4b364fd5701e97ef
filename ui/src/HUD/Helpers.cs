/*
 * Immediate-mode GUI helpers. SkinHolder swaps GUI.skin for the length of a using block and puts
 * the previous skin back on Dispose. Helpers wraps GUILayout calls into boxes, sliders, buttons,
 * toggles, rows and columns drawn with shared static styles, and those styles must be assigned
 * before any helper that uses them draws. Each Begin helper must be closed by its End helper
 * within the same GUI pass, as GUILayout requires.
 */
using System;
using UnityEngine;

namespace HUD
{
	public class SkinHolder : IDisposable
	{
		readonly GUISkin skin;

		/// <summary>
		/// The current skin is saved before it is replaced, so nested holders restore their skins
		/// in reverse order.
		/// </summary>
		public SkinHolder (GUISkin newSkin)
		{
			skin = GUI.skin;
			GUI.skin = newSkin;
		}

		public void Dispose ()
		{
			GUI.skin = skin;
		}
	}

	static class Helpers
	{
		public static float space = 15;
		public static float margin = 15;
        public static float rowWidthInternal = 4;

		public static GUIStyle texturedBox;
		public static GUIStyle box;
		public static GUIStyle texturedButton;
		public static GUIStyle button;
		public static GUIStyle texturedToggle;

		public static void Box (Rect rect, Texture2D texture)
		{
			// Without a texture the box shows empty content in the plain box style; with a texture
			// it uses the textured style.
			var content = texture == null ? new GUIContent (string.Empty) : new GUIContent (texture);
			var style = texture == null ? box : texturedBox;

			GUI.Box (rect, content, style);
		}

		public static void Box (Texture2D texture)
		{
			var content = texture == null ? new GUIContent (string.Empty) : new GUIContent (texture);
			var style = texture == null ? box : texturedBox;

			GUILayout.Box (content, style);
		}

		public static float Slider (string name, float value, float min, float max)
		{
			GUILayout.BeginVertical ();
			GUILayout.Label (name);
			// Returns the slider value for the caller to store, as with GUILayout.
			value = GUILayout.HorizontalSlider (value, min, max);
			GUILayout.EndVertical ();

			return value;
		}

		public static float Slider (string name, float value, float min, float max, object display)
		{
			GUILayout.BeginVertical ();
			// display is only used for the label; for example, name "Speed" with display 2 gives
			// "Speed: 2". A null display throws.
			GUILayout.Label (string.Format ("{0}: {1}", name, display.ToString ()));
			value = GUILayout.HorizontalSlider (value, min, max);
			GUILayout.EndVertical ();

			return value;
		}

		/// <summary>
		/// space pushes the button down by that many pixels inside a vertical group, while the
		/// two-argument overload pushes it to the bottom with FlexibleSpace.
		/// </summary>
		public static bool Button (Texture2D texture, string text, float space)
		{
			GUILayout.BeginVertical ();
			GUILayout.Space (space);

			// The text is shown only when there is no texture.
			var content = texture == null ? new GUIContent (text) : new GUIContent (texture);
			var style = texture == null ? button : texturedButton;
			var result = GUILayout.Button (content, style);

			GUILayout.EndVertical ();
			return result;
		}

		public static bool Button (Texture2D texture, string text)
		{
			GUILayout.BeginVertical ();
			GUILayout.FlexibleSpace ();

			var content = texture == null ? new GUIContent (text) : new GUIContent (texture);
			var style = texture == null ? button : texturedButton;
			var result = GUILayout.Button (content, style);

			GUILayout.EndVertical ();
			return result;
		}

		public static bool Button (Texture2D texture, string text, TextAnchor aligment)
		{
			var style = texture == null ? button : texturedButton;
			var anchor = style.alignment;
			// The alignment is changed on the shared style for this one draw and then put back, so
			// other buttons keep theirs; the button takes the class-wide space as its top offset.
			style.alignment = aligment;

			var result = Button (texture, text, space);
			style.alignment = anchor;

			return result;
		}

		public static void Space (int pixels)
		{
			GUILayout.Space (pixels);
		}

		public static bool Toggle (bool value, Texture2D texture)
		{
			GUILayout.BeginVertical ();
			GUILayout.FlexibleSpace ();
			// Width and height come from the texture, so texture must not be null here.
			value = GUILayout.Toggle (value, texture, texturedToggle, GUILayout.Width (texture.width), GUILayout.Height (texture.height));
			GUILayout.EndVertical ();

			return value;
		}

		public static bool Toggle (bool value, Texture2D texture, float space)
		{
			GUILayout.BeginVertical ();
			GUILayout.Space (space);
			value = GUILayout.Toggle (value, texture, texturedToggle, GUILayout.Width (texture.width), GUILayout.Height (texture.height));
			GUILayout.EndVertical ();

			return value;
		}

		public static bool Toggle (bool value, string name)
		{
			GUILayout.BeginVertical ();
			GUILayout.FlexibleSpace ();
			value = GUILayout.Toggle (value, name);
			GUILayout.EndVertical ();

			return value;
		}

		public static bool Toggle (bool value, string name, float space)
		{
			GUILayout.BeginVertical ();
			GUILayout.Space (space);
			value = GUILayout.Toggle (value, name);
			GUILayout.EndVertical ();

			return value;
		}

		/// <summary>
		/// Opens three nested groups after a left margin; EndRow closes them in reverse order.
		/// </summary>
		public static void BeginRow ()
		{
			GUILayout.BeginHorizontal ();
			GUILayout.Space (margin);

			GUILayout.BeginVertical ();
			// The inner horizontal group is given a width of rowWidthInternal, which is 4 by
			// default.
			GUILayout.BeginHorizontal (GUILayout.Width(rowWidthInternal));
		}

		public static void EndRow (int pixels)
		{
			// pixels adds trailing space inside the innermost group before it closes.
			GUILayout.Space (pixels);

			GUILayout.EndHorizontal ();
			GUILayout.EndVertical ();
			GUILayout.EndHorizontal ();
		}

		public static void BeginColumn (float width)
		{
			GUILayout.BeginHorizontal ();
			GUILayout.Space (margin);
			GUILayout.BeginVertical (GUILayout.Width (width));
		}

		public static void EndColumn ()
		{
			GUILayout.EndVertical ();
			GUILayout.Space (margin);
			GUILayout.EndHorizontal ();
		}
        
        /// <summary>
        /// Works like BeginColumn(width) but uses a margin from the caller that shadows the static
        /// one; close it with EndColumn(margin).
        /// </summary>
        public static void BeginColumn(float width, float margin)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(margin);
            GUILayout.BeginVertical(GUILayout.Width(width));
        }

        public static void EndColumn(float margin)
        {
            GUILayout.EndVertical();
            GUILayout.Space(margin);
            GUILayout.EndHorizontal();
        }
    }
}
