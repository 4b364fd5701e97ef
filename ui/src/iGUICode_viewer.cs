/*
 * Each instance's Awake overwrites the static reference, so getInstance returns the last one
 * awakened, or null before any Awake has run.
 */
using UnityEngine;
using iGUI;

public class iGUICode_viewer : MonoBehaviour
{
    static iGUICode_viewer instance;
    void Awake()
    {
        instance = this;

    }

    public static iGUICode_viewer getInstance()
    {
        return instance;
    }

}
