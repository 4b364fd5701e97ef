using aux;

using UnityEngine;

/// <summary>
/// Provides an ability to make particular layer's items transparent
/// </summary>
public class LayerItemsTransparator
{
    /// <summary>
    /// Saves the current transparency first so RestoreTransparency can put it back after everything
    /// is made see-through.
    /// </summary>
    public static void MakeAllObjectsTransparent()
    {
        Singleton<LayersTable>.Instance.StoreTransparency();
        Singleton<LayersTable>.Instance.SetOpaque(false, true);
    }

    public static void RestoreTransparency()
    {
        Singleton<LayersTable>.Instance.RestoreTransparency();
    }

    public static void ResetTransparency()
    {
        Singleton<LayersTable>.Instance.ResetTransparency();
    }
}
