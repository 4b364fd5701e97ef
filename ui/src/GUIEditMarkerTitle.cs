/*
 * A title-entry panel that can switch to a confirm-delete view. Delete switches to the confirm
 * view, cancel switches back, and confirm raises confirmDelete. Done, from the button or the Enter
 * key, raises done only when the title is not empty. An empty title on the done button instead
 * flashes a red outline by fading its opacity up and back down. Awake fetches the container that
 * ToggleView refreshes, so it must run before the views are toggled.
 */
using UnityEngine;
using System.Collections;
using System;
using iGUI;

[RequireComponent(typeof(iGUIElement))]
public class GUIEditMarkerTitle : MonoBehaviour
{
	[NonSerialized] public iGUIElement container;
	public event Action done;
	public event Action confirmDelete;
	
	[SerializeField] iGUIElement enterTitleView;
	[SerializeField] iGUIElement redTextOutluine;
	[SerializeField] ui.common.Element deleteButton;
	[SerializeField] ui.common.Element doneButton;
	[SerializeField] ui.text.OnelineField titleInput;
	
	[SerializeField] iGUIElement confirmDeleteView;
	[SerializeField] ui.common.Element cancelDeleteButton;
	[SerializeField] ui.common.Element confirmDeleteButton;
	
	/// <summary>
	/// Holds the running flash so a new click restarts it instead of running two at once.
	/// </summary>
	Coroutine animationCoroutine;
	
	public string GetTitle()
	{
		return titleInput.Value;
	}
	
	public void SetTitle(string s)
    {
	    titleInput.Value = s;
    }
	
	public void FocusOnTitle()
	{
		titleInput.focus();
	}
	
	public void RefreshToCleanState()
	{
		// Clean state: title view shown, input emptied, done button active and red outline hidden.
		ToggleView(true);
		ToggleDoneAndCloseButtons(false);
		titleInput.Value = string.Empty;
		ToggleDoneButtonPasive(false);
		redTextOutluine.setOpacity(0);
	}
	
	public void ToggleDoneButtonPasive(bool passive)
	{
		doneButton.Passive = passive;
	}
	
	void OnTitleChanged(ui.text.TextControl control)
    {
		ToggleDoneAndCloseButtons(titleInput.Value != string.Empty);
    }

	void Awake()
	{
		titleInput.enterKeyCallback += obj =>
		{
			// Enter on an empty title does nothing, while the done button flashes the outline.
			if (!string.IsNullOrEmpty(titleInput.Value) && done != null)
			{
				done();
			}
		};
		
		titleInput.valueChangeCallback += OnTitleChanged;
		
		container = GetComponent<iGUIElement>();
		
		deleteButton.clickCallback += () =>
		{
			ToggleView(false);
		};
		
		cancelDeleteButton.clickCallback += () =>
		{
			ToggleView(true);
		};
		
		doneButton.clickCallback += () =>
		{
			if (string.IsNullOrEmpty(titleInput.Value))
            {
				if (animationCoroutine != null)
					StopCoroutine(animationCoroutine);
				animationCoroutine = StartCoroutine(OpacityAnimation());
            }
            else
            {
                redTextOutluine.setOpacity(0);
                if (done != null)
                    done();
            }
        };
        
        confirmDeleteButton.clickCallback += () =>
        {
            if (confirmDelete != null)
                confirmDelete();
        };
	}

	/// <summary>
	/// Two phases of 0.4 s each: opacity rises to 1 and then falls to 0, so 0.2 s in it is about
	/// 0.5. It is set exactly at the end of each phase.
	/// </summary>
	IEnumerator OpacityAnimation()
	{
        float time = .4f;
        float timeLeft = time;
        redTextOutluine.setOpacity(0);
        while (timeLeft > 0)
        {
            timeLeft -= Time.deltaTime;

            redTextOutluine.opacity = 1 - (timeLeft / time);

            yield return null;
        }

        redTextOutluine.setOpacity(1);

        timeLeft = time;
        while (timeLeft > 0)
        {
            timeLeft -= Time.deltaTime;

            redTextOutluine.opacity = timeLeft / time;

            yield return null;
        }
        redTextOutluine.setOpacity(0);
        animationCoroutine = null;
    }
	
	
    void ToggleView(bool normal)
    {
        // Exactly one of the two views is enabled at a time.
        confirmDeleteView.setEnabled(!normal);
        enterTitleView.setEnabled(normal);
        container.refreshRect();
    }
    
    void ToggleDoneAndCloseButtons(bool done)
    {
    }
}
