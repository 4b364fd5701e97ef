/*
 * Nested private enum naming six export kinds, with explicit values zero through five.
 */
using DorviLin;

namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient
    {
		enum ExportType
        {
			Export = 0,
			Link = 1,
			Night = 2,
			Clashes = 3,
			Markers = 4,
			Edit = 5,
		}
	}
}
