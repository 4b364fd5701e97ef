/*
 * Every frame the attached iGUI window is enabled, asks it to bring itself to the front late.
 */
using UnityEngine;

[RequireComponent(typeof(iGUI.iGUIWindow))]
internal class TopmostWindow : MonoBehaviour
{
    private iGUI.iGUIWindow target;

    private void Awake()
    {
        target = GetComponent<iGUI.iGUIWindow>();
    }

    private void Update()
    {
        if (target.enabled)
        {
            target.bringToFrontLate();
        }
    }
}
