/*
 * Exposes the value of VRManager.OculusVRForced as a read-only property on a Unity component.
 */
using UnityEngine;

public class OVRWrapper : MonoBehaviour
{
    public bool OVRActive
    {
        get
        {
            return VRManager.OculusVRForced;
        }
    }
}
