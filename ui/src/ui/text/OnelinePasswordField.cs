/*
 * Single-line field that shows its text masked. The Content getter swaps each character for
 * MaskCharacter, so "abc" shows as "***".
 */
using UnityEngine;

namespace ui.text
{
	public class OnelinePasswordField : OnelineField
	{
		public char MaskCharacter = '*';

		protected override void Awake()
		{
			base.Awake();
		}

		public override GUIContent Content
		{
			get
			{
				GUIContent content = base.Content;
				content.text = PasswordFieldGetStrToShow(content.text, MaskCharacter);
				return content;
			}
		}

		static string PasswordFieldGetStrToShow( string password, char maskChar )
		{
			if ( string.IsNullOrEmpty( password ) )
				return password;

			// Masking happens only for Repaint and MouseDown events, so other event types get the
			// real text.
			if ( Event.current.type == EventType.Repaint || Event.current.type == EventType.MouseDown )
				return string.Empty.PadRight( password.Length, maskChar );

			return password;
		}
	}
}
