/*
 * View with a GameObject, vertical placement through SetY, and event reset.
 */
using UnityEngine;

public interface IView
{
    GameObject gObject { get; }

    void SetY(float y);
    void ResetEvents();
}
