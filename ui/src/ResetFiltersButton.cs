/*
 * Enables a reset button only while the shared MarkerFilers singleton reports changes. Clicking
 * the button resets every filter. The button starts disabled in Awake and is re-evaluated each
 * time the filters raise OnFilterValueChanged.
 */
using UnityEngine;
using ui.common;
using iGUI;
using aux;

public class ResetFiltersButton : MonoBehaviour {

    [SerializeField]
    ToggleButton showAllIssues;

    void Awake() {
        showAllIssues.setEnabled(false);

        showAllIssues.clickCallback += HandleResetAllIssuesCallback;
        Singleton<MarkerFilers>.Instance.OnFilterValueChanged += HandleOnFilterValueChanged;
    }

    

    void HandleResetAllIssuesCallback() {
        Singleton<MarkerFilers>.Instance.ResetAll();
    }

    void HandleOnFilterValueChanged() {
        RefreshAllIssuesBtn();
    }

    void RefreshAllIssuesBtn() {
        showAllIssues.setEnabled(Singleton<MarkerFilers>.Instance.HasChanges());
    }
}
