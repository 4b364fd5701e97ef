/*
 * Pairs a display name with a MarkerSortingFilter sorting value so it can appear where an IGotName
 * is expected. nameStr returns the name.
 */
using UnityEngine;

public class SortingWarpper : IGotName {

    public SortingWarpper(string name, MarkerSortingFilter.eSortings sort) {
        this.name = name;
        this.sort = sort;
    }


    public string name { get; private set; }
    public string nameStr { get { return name; } }
    public MarkerSortingFilter.eSortings sort { get; private set; }
}
