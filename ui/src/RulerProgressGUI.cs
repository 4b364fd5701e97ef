/*
 * Shows the progress of a ruler calculation, with a percentage label, a thumb whose width follows
 * the progress and a cancel button. SetProgress updates the display, Visible shows or hides the
 * container, and a click on cancel raises onCancel.
 */
using System;
using UnityEngine;
using ui.common;

public class RulerProgressGUI : MonoBehaviour
{
    [SerializeField]
    private iGUI.iGUIElement container;
    [SerializeField]
    private Element cancel;
    [SerializeField]
    private Element thumb;
    [SerializeField]
    private Element percent;
    private float progress;

    private void Awake()
    {
        // Cancel clicks are forwarded through HandleCancel to whoever subscribed to onCancel.
        cancel.clickCallback += HandleCancel;
    }

    public bool Visible
    {
        get { return container.enabled; }
        set { container.setEnabled(value); }
    }

    public void SetProgress(float value)
    {
        progress = value;

        // The percentage is rounded up, so 0.123 shows as "13 %".
        percent.Title = string.Format("{0} %", Mathf.CeilToInt(progress * 100));

        // The thumb stays hidden up to 1% progress. Above that, its width is the progress clamped
        // to the 0–1 range.
        if (progress > 0.01f)
        {
            thumb.enabled = true;
            float thumbWidth = Mathf.Clamp(progress, 0, 1);
            if (Mathf.Approximately(thumbWidth, 0))
            {
                thumbWidth = 4;
            }

            thumb.setWidth(thumbWidth);
        }
        else
        {
            thumb.setEnabled(false);
        }
    }

    private void HandleCancel()
    {
        if (onCancel != null)
        {
            onCancel();
        }
    }

    public event Action onCancel;
}
