/*
 * Holds a set of marker fields alongside a previous and a new marker.
 */
namespace vim
{
    public class MarkerDiff
	{
        public MarkerDiff()
        {
        }

	    public Marker.Field Fields { get; private set; }
	    public Marker Prev { get; private set; }
	    public Marker New { get; private set; }

	}    
}
