/*
 * Declares a PrimitiveInspector subtype that adds no members of its own.
 */
using iGUI;

using markup;


namespace ui.markup
{
	public class ElipseleInspector : PrimitiveInspector
	{
	}
}
