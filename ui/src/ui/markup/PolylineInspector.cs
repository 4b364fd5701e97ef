/*
 * Polyline inspector with no members of its own; all of its behaviour comes from
 * PrimitiveInspector.
 */
namespace ui.markup
{
	public class PolylineInspector : PrimitiveInspector
	{
	}
}
