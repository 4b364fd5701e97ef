/*
 * A generic toggle base whose data accessors do nothing until overridden.
 */
using UnityEngine;

public class AdvancedToggle<T> : ComplexToggle
{
    #region Methods

    public virtual void SetData(T data)
    {
    }

    public virtual T GetData()
    {
        return default(T);
    }

    #endregion Methods
}
