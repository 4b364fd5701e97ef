/*
 * Turns an image's raycast blocking on and off from two flags: one is set while the features
 * controller's current screen is the message box, and the other follows the save-as message
 * visibility passed to ProjectSaveAsMessageVisibilityChanged. Each state change the flags object
 * raises is copied into the image's raycastTarget.
 */
using aux;
using application.logic;
using iGUI;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class ClicksBlockerPanel5 : MonoBehaviour
{
    private FlagsAnyTrue blockFlags;

    [SerializeField]
    private Image img;

    enum eGestureEnableFlags
    {
        SelfVisible,
        SheetLoaded,
        NotNewIssue,
        NotSnapshotView,
        COUNT
    }

    private bool BlockRaycasts
    {
        set
        {
            img.raycastTarget = value;
        }
    }

    private void Awake()
    {
        // Starts with clicks passing through until a flag change says otherwise.
        BlockRaycasts = false;
        blockFlags = new FlagsAnyTrue(2);
        blockFlags.OnStateChanged += blockFlags_OnStateChanged;
        Singleton<FeaturesController>.Instance.CurrentStateChanged += (from, to) => blockFlags.Set((int)eGestureEnableFlags.SelfVisible, to == ScreensEnum.MEASSAGE_BOX);
    }

    public void ProjectSaveAsMessageVisibilityChanged(bool visible)
    {
        blockFlags.Set((int)eGestureEnableFlags.SheetLoaded, visible);
    }

    private void blockFlags_OnStateChanged(bool block)
    {
        BlockRaycasts = block;
    }
}
