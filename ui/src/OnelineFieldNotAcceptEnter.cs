/*
 * Text control that is forced to single-line after the base Awake runs.
 */
using ui.text;

public class OnelineFieldNotAcceptEnter : TextControl
{
	protected override void Awake()
	{
		base.Awake();

		multiline = false;
	}
}
