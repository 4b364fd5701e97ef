/*
 * Controls the marker-creation button through the shared Markers2 singleton. The button is made
 * passive when change operations are disabled for the loaded project or CREATE is not permitted.
 * That state is recomputed at Start and again whenever permissions or the loaded project change. A
 * click raises onCreateMarker only while markers are enabled; otherwise the singleton shows its
 * locked message.
 */
using System;
using UnityEngine;
using vim;

public class AddMarkerButton : MonoBehaviour
{
    #region Events

    public event Action onCreateMarker;

    #endregion Events

    #region Methods

    private void Awake()
    {
        addMarker.clickCallback += AddMarker;
    }

    private void Start()
    {
        RefreshMarkersAccess();
        aux.Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshMarkersAccess;
        // The null check uses Unity's destroyed-object comparison, so a project change that
        // arrives after this component is destroyed does nothing.
        aux.Singleton<Markers2>.Instance.OnLoadedProjectChanged += p => { if (this != null) RefreshMarkersAccess(); };
    }

    private void OnDestroy()
    {
        aux.Singleton<Markers2>.Instance.OnPermissionsChanged -= RefreshMarkersAccess;
    }

    public void ToggleVisible(bool enabled)
    {
        addMarker.setEnabled(enabled);
    }

    private void RefreshMarkersAccess()
    {
        addMarker.Passive = LoadedProject.AllChangeOperationsDisabled() || !aux.Singleton<Markers2>.Instance.IsEnabled(Marker.OP.CREATE, null);
    }

    private void AddMarker()
    {
        if (aux.Singleton<Markers2>.Instance.IsMarkersEnabled())
        {
            if (onCreateMarker != null)
                onCreateMarker();
        }
        else aux.Singleton<Markers2>.Instance.ShowMarkersLockedMessage();
    }

    #endregion Methods

    #region Fields

    [SerializeField] private ui.common.Area addMarker;

    #endregion Fields
}
