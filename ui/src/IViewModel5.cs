/*
 * View model that repaints from a prefab under a parent at a y position, releases, and carries a
 * filtered flag.
 */
using UnityEngine;

public interface IViewModel5<W> where W : Component, IView5
{
    void Repaint(W prefab, Transform parent, float y);
    void Release();
    bool isFiltered { get; set; }
}
