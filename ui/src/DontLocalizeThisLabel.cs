/*
 * Marker component that makes AllLabelsLocalizier skip the label on its object.
 */
using UnityEngine;

/// <summary>
/// The attribute makes Unity add an iGUILabel wherever this marker is added.
/// </summary>
[RequireComponent(typeof(iGUI.iGUILabel))]
public class DontLocalizeThisLabel : MonoBehaviour
{
}
