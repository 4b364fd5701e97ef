/*
 * Item that search matches by string, locates by y position and order, highlights, selects and
 * maps to its group.
 */
using UnityEngine;

public interface SearchableItem
{
	float GetYPosition();

	float GetOrder();

	void SelectItem();

	void HighlightItem();

	void RemoveHighlighting();

	bool Contains(string searchString);

	bool IsHided();

	DescriptionGroup GetGroupParent();
}
