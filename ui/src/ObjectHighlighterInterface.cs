/*
 * Internal contract to highlight one object or a list of objects by highlight data, and to clear
 * highlighting.
 */
using System.Collections.Generic;

internal interface ObjectHighlighterInterface
{
	void HighLightObject(ObjectHighlighter.HighlightData highlight);

	void HighLightObjects(List<ObjectHighlighter.HighlightData> highlights);

	void RemoveHighlighting();
}
