/*
 * Binds marker elements to marker element views through the generic list view builder.
 */
using UnityEngine;

public class MarkerListViewBuilder : ListViewBuilder<MarkerElement2, MarkerElementView> {
}
