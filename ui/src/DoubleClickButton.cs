/*
 * Splits the clicks of the Button on the same object into single and double clicks, timed by the
 * wall clock, and raises onClick or onDoubleClick.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class DoubleClickButton : MonoBehaviour
{
    [HideInInspector]
    public Button button;

    [HideInInspector]
    public Button.ButtonClickedEvent onClick;

    [HideInInspector]
    public Button.ButtonClickedEvent onDoubleClick;

    private float delta = 0.3f;

    /// <summary>
    /// Starts at the minimum date, so the first click is always far from it and counts as single.
    /// </summary>
    private DateTime lastClick = default(DateTime);

    private void Awake()
    {
        button = GetComponent<Button>();
        button.onClick.AddListener(ClickHandler);
    }

    private void ClickHandler()
    {
        // Only single clicks move lastClick. Clicks at 0, 0.2 and 0.25 s give single, double,
        // double; a click at 0.4 s is single again.
        double timeFromLastClick = (DateTime.Now - lastClick).TotalSeconds;
        if (timeFromLastClick < delta)
        {
            if (onDoubleClick != null)
            {
                onDoubleClick.Invoke();
            }
        }
        else
        {
            if (onClick != null)
            {
                onClick.Invoke();
            }
            lastClick = DateTime.Now;
        }
    }
}
