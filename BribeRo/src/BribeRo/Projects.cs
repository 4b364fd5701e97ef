/*
 * Observable list of UIProjectItem entries; bound list views redraw when entries are added,
 * replaced or removed.
 */
using static amazon.lib.RevisionControl;
using System.Collections.ObjectModel;

namespace BribeRo
{
  public class Projects : ObservableCollection<UIProjectItem>
  {
    public Projects() : base()
    {
    }
  }
}
