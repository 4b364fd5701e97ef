/*
 * Project element state flags, combined bitwise; for example Loaded | Edit is 6.
 */
using System;
using vim;

[Flags]
public enum ProjectElementStateEnum5
{
	None = 0,
	UpdateAvailable = 1,
	Loaded = 2,
	Edit = 4,
	Menu = 8,
	Deletable = 0x10,
	ClearCachable = 0x20,
	Unsubscribable = 0x40
}
