/*
 * Moves keyboard focus among a fixed array of text controls when Tab is pressed. Start hooks
 * OnTabInput to each control's key callback. GetNext then searches forward, wrapping around, from
 * the focused control for the next active one.
 */
using UnityEngine;
using ui.text;
using ui.common;
using aux;

public class iActionTabInput : MonoBehaviour {

    public TextControl[] textControls;
	
	void Start ()
    {
        if (textControls == null || textControls.Length == 0)
            return;
        foreach (var tc in textControls)
        {
            tc.keyPressedCallback += OnTabInput;
        }	
	}

    /// <summary>
    /// Adds the support for tab key pressing
    /// </summary>
    void OnTabInput(EventWrapper currentEvent)
    {
        // Context clicks, mouse presses and every key other than Tab are ignored.
        if (currentEvent.Type == EventType.ContextClick || currentEvent.Type == EventType.MouseDown || currentEvent.KeyCode != KeyCode.Tab)
            return;

        // transition focus to the next item in the window
        TextControl tc = GetNext(Singleton<FocusManager>.Instance.FocusedControl);
        if (tc != null)
            tc.focus();
    }

    /// <summary>
    /// Returns null when the reference is not in the array or no other control is active. From the
    /// last index the search wraps to 0 and stops on coming back to the reference.
    /// </summary>
    private TextControl GetNext(TextControl reference)
    {
        for (int i = 0; i < textControls.Length; ++i)
        {
            TextControl tc = textControls[i];

            if (tc != reference)
                continue;

            for (int j = (i != textControls.Length - 1) ? i + 1 : 0; j != i; j = (j != textControls.Length - 1) ? j + 1 : 0)
            {
                if (textControls[j].Active)
                    return textControls[j];
            }
            return null;
        }
        return null;
    }
}
