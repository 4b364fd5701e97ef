/*
 * Logic side that holds, sets and forgets a view of type W, a Component that implements IView, and
 * reports filtering.
 */
using UnityEngine;

public interface IViewLogic<W> where W : Component, IView
{
    W view { get; }
    void ForgetView();
    void SetView(W view);
    bool isFiltered { get; }
}
