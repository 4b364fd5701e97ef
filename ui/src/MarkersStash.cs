/*
 * Keeps one piece of text per marker, keyed by the marker's GUID string, for the life of this
 * component.
 */
using UnityEngine;
using System.Collections.Generic;

public class MarkersStash : MonoBehaviour
{
    public class Data
    {
        public string text;
        public Data(string text)
        {
            this.text = text;       
        }

        public void Dispose()
        {
        }
    }
    
    Dictionary<string, Data> markerId2Data = new Dictionary<string, Data>();
    
	public void Save(vim.Marker m, string text)
    {
		Data data = new Data(text);
		// Any earlier entry for the same marker is disposed and removed before the new one is
		// stored.
		ClearSavedData(m);
		markerId2Data[m.GUID.ToString()] = data;
    }

    public Data Load( vim.Marker m )
    {
        Data data = null;
		// Leaves data null when nothing was saved for the marker.
		markerId2Data.TryGetValue(m.GUID.ToString(), out data);
        return data;
    }
    
	public void ClearSavedData(vim.Marker m)
	{
		Data data;
		if( markerId2Data.TryGetValue(m.GUID.ToString(), out data ) )
		{
			data.Dispose();
			markerId2Data.Remove (m.GUID.ToString());
		}
	}
}
