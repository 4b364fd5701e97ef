/*
 * Flags of changed fields, combined bitwise; for example Title | Kind is 0x12.
 */
using System;

[Flags]
public enum ChangesEnum5
{
	None = 0,
	Id = 1,
	Title = 2,
	ModificationDate = 4,
	VisualState = 8,
	Kind = 0x10
}
