/*
 * Shows a container and shrinks a progress element's height from the container's full height to
 * 13% of it over 10 seconds, then holds that height. The full height is captured in Awake and can
 * be read again with RefershMaxHeight. Each new run stops the previous one before starting, so
 * only one run is active at a time.
 */
using UnityEngine;
using System.Collections;
using iGUI;

public class StatusAnimator : MonoBehaviour {

    [SerializeField]
    iGUIElement container;
    
    [SerializeField]
    iGUIElement progress;

    float maxHeight;

    IEnumerator enumerator;
    Coroutine coroutine;

    void Awake() {
        RefershMaxHeight();
        progress.setHeight(maxHeight);
    }

    public bool IsVisible() { return container.enabled; }

    public void ShowAndStartAnimation() {
        container.setEnabled(true);
        StopAnimation();
        enumerator = HeightAnimation(maxHeight, 10f, 13);
        coroutine = StartCoroutine(enumerator);
    }

    public void StopAnimation() {
        if (coroutine != null)
            StopCoroutine(enumerator);
    }

    public void Hide() {
        container.setEnabled(false);
    }

    public void RefershMaxHeight() {
        maxHeight = container.getAbsoluteRectNonScaled().height;
    }

    /// <summary>
    /// Example: heightFrom 200 gives heightTo 26, and with 5 s left the height is
    /// Lerp(200,26,0.5)=113. The final SetHeight sets exactly heightTo, because the loop ends only
    /// once timeLeft is below zero.
    /// </summary>
    IEnumerator HeightAnimation(float heightFrom, float timeUntilCompleteStop, int percentsLeftWhenStop) {
        float time = timeUntilCompleteStop;
        float timeLeft = time;
        float heightTo = heightFrom * (percentsLeftWhenStop / 100f);

        SetHeight(heightFrom);
        while(timeLeft >= 0) {
            SetHeight(Mathf.Lerp(heightFrom, heightTo, 1- timeLeft/time));
            yield return new WaitForEndOfFrame();
            timeLeft -= Time.deltaTime;
        }
        SetHeight(heightTo);
    }

    void SetHeight(float height) {
        progress.setHeight(height);
    }
}
