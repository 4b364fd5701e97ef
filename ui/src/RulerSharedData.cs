/*
 * Holds the state shared by the ruler: the camera transform, the ruler and scene layers, the two
 * endpoints, the infinite-distance flag and the endpoint selected for dragging. Each assignment to
 * selectedForDrag raises selectedForDragChanged, even a null assignment or the same value again.
 */
using System;
using UnityEngine;

public class RulerSharedData
{
    public Transform mainCameraTransform;
    public int layerRuler;
    public int layerOther;
    public RulerEndpoint point1;
    public RulerEndpoint point2;
    public bool infinityDistance;
    /// <summary>
    /// Keeps the last non-null selection; assigning null leaves it unchanged.
    /// </summary>
    public RulerEndpoint lastSelectedForDrag;
    private RulerEndpoint _selectedForDrag;

    public RulerEndpoint selectedForDrag
    {
        get { return _selectedForDrag;}

        set
        {
            _selectedForDrag = value;
            if (value != null)
            {
                lastSelectedForDrag = _selectedForDrag;
            }
            if (selectedForDragChanged != null)
            {
                selectedForDragChanged();
            }
        }
    }

    public event Action selectedForDragChanged;
}
