/*
 * Displays a status badge whose label text and stroke take the status color and whose text is
 * localized, and the badge width is fitted to the text. When the language changes, it redraws the
 * last status it was given.
 */
using aux;
using iGUI;
using UnityEngine;
using Daltalia.Localization;

[ExecuteInEditMode]
public class MarkerStatus : MonoBehaviour {
    
    [SerializeField]
    public iGUILabel label;
    [SerializeField]
    public iGUIPanel stroke;
    [SerializeField]
    public iGUIElement container;

    GUIContent content;
    [SerializeField] bool update; 
    /// <summary>
    /// Added on both sides, so text 50 wide gives a width of 68.
    /// </summary>
    float border = 9f;
    public MarkerElement2.Status statusData { get; private set; } 

    void Awake() {
        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
        // RefreshWidth measures through this object, so it must exist before Refresh or SetText is
        // called.
        content = new GUIContent();
    }

    void OnDestroy() {
        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
    }

    void HandleOnLanguageWasChanged() {
        // Until Refresh has run there is no status to redraw.
        if (statusData != null) {
            Refresh(statusData);
        }
    }

    public void Refresh(MarkerElement2.Status data) {
        statusData = data;

        SetColor(statusData.color);
        SetText(Singleton<LocalizationImpl>.Instance.Localize(data.text));
    }

    public void SetText(string str) {
        label.label.text = str;
        RefreshWidth();
    }

    public void SetColor(Color color) {
        label.labelColor = color;
        stroke.backgroundColor = color;
    }

    void RefreshWidth() {
        content.text = label.label.text;
        var size = label.style.CalcSize(content);
        container.setWidth(size.x + border * 2);
    }


}
