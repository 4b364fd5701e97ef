/*
 * Category tree entry with discipline, title, ids and parent; it spawns itself under a transform
 * at a position, optionally selected.
 */
using System;
using UnityEngine;

public interface CategoryItem
{
	int Discipline { get; }

	string Title { get; }

	bool IsLayer { get; }

	Guid ID { get; }

	int CategoryID { get; }

	CategoryItem Parent { get; }

	void Spawn(Transform parent, float position);

	void Spawn(Transform parent, float position, bool isSelected);
}
