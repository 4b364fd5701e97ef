using System;

namespace DorviLin
{
	/// <summary>
	/// How a CAD host shows the clash: flags of the clash toolbar.
	/// </summary>
	[Flags]
	public enum ClashView {
		None = 0,
		Isolate = 1 << 0,
		SectionBox = 1 << 1,
		Transparent = 1 << 2,
	}
}
