/*
 * Slides between two tab containers with a timed horizontal animation and moves a selection border
 * under the active switch button. Each switch button's click calls AnimateTo for the tab at the
 * same index. AnimateTo places the incoming tab one screen width to the side and starts the
 * Animate coroutine. Animate lerps the container and the border, then ResetOn snaps everything
 * back to x 0 with only the current tab enabled. The animationIsRunning flag drops requests made
 * while a slide is running.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using iGUI;
using aux;

[RequireComponent(typeof(iGUIContainer))]
public class ProfileAnimator : MonoBehaviour 
{
    private iGUIContainer container;
    [SerializeField]
    List<iGUIContainer> tabs;
    [SerializeField]
    List<iGUIElementController> switchButtons;
    [SerializeField]
    iGUIElement selectionBorder;

    public enum Tabs
    {
        PROFILE,
        PASSWORD
    }

    Tabs _current;
    public Tabs Current
    {
        get
        {
            return _current;
        }
        private set 
        {
            if (_current == value)
                return;
            _current = value;
        }
    }

    int icurrent
    {
        get
        {
            return (int)Current;
        }
    }

    void Start()
    {
        container = GetComponent<iGUIContainer>();
        ResetOn(Current);
        for (int i = 0; i < switchButtons.Count; i++)
        {
            // Copies the loop index so each closure keeps its own tab rather than the final value
            // of i.
            int index = i;
            switchButtons[i].clickCallback += delegate(iGUIElement x)
            {
                AnimateTo((Tabs)index);
            };
        }
    }
    IEnumerator Animate(float time, float containerToX, float selectionBorderToX)
    {
        animationIsRunning = true;
        float timeLeft = time;
        float containerFromX = container.positionAndSize.x;
        float selectionBorderfromX = selectionBorder.positionAndSize.x;
        while (timeLeft > 0)
        {
            // timeVal rises from 0 toward 1 as timeLeft shrinks. The last frame may stop short of
            // 1, so ResetOn afterwards sets the final positions.
            float timeVal = 1 - (timeLeft / time);
            container.setX(Mathf.Lerp(containerFromX, containerToX, timeVal));
            selectionBorder.setX(Mathf.Lerp(selectionBorderfromX, selectionBorderToX, timeVal));

            timeLeft -= Time.deltaTime;
            yield return null;
        }
        ResetOn(Current);
        animationIsRunning = false;
    }

    bool animationIsRunning;
    void ResetOn(Tabs gui)
    {
        container.setX(0);
        for (int i = 0; i < tabs.Count; i++)
        {
            tabs[i].setX(0);
            tabs[i].enabled = (i == (int)gui);
        }
        selectionBorder.setX(GetBorderX(gui));
    }
    float GetBorderX(Tabs gui)
    {
        if (gui == Tabs.PROFILE)
            return 0.17f;
        else return 0.83f;
    }

    public void AnimateTo(Tabs gui)
    {
        if (animationIsRunning)
            return;

        if (gui == Current)
            return;

        int ind = (int)gui;
        // Going from PROFILE (0) to PASSWORD (1) gives dir 1. The new tab starts one screen width
        // to the right and the container slides to minus that width, so the tab comes in from the
        // right.
        int dir = (ind <= icurrent) ? -1 : 1;
        tabs[ind].setX(dir * UnityHelpers.ui3ScreenWidth);
        tabs[ind].enabled = true;
        float fTime = 0.3f;
        // Current is set before the coroutine starts, so the ResetOn at the end of Animate enables
        // the new tab.
        Current = gui;
        StartCoroutine(Animate(fTime, -dir * UnityHelpers.ui3ScreenWidth, GetBorderX(gui)));
    }
}
