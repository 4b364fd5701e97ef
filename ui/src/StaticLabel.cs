/*
 * Shows a translated fixed text: on Awake, or from the component's context menu (also in edit
 * mode), it looks up key in UserText.dict, localizes the result and writes it to the style
 * controller and the label. Each serialized reference left empty falls back to a component on the
 * same GameObject.
 */
using UnityEngine;
using amazon.lib;
using aux;
using iGUI;
using vim;

[ExecuteInEditMode]
public class StaticLabel : MonoBehaviour
{
    [SerializeField]
    iGUIElement label;
    [SerializeField]
    ui.common.StyleController styleController;
    [SerializeField]
    string key = string.Empty;

    void Awake()
    {
        if(styleController == null)
        {
            styleController = GetComponent<ui.common.StyleController>();
        }
        if(label == null)
        {
            label = GetComponent<iGUIElement>();
        }
        Translate();
    }

    [ContextMenu("Translate")]
    void Translate()
    {
        string res;
        // An unknown key leaves both targets unchanged, so they keep whatever text they already
        // had.
        if (UserText.dict.TryGetValue(key, out res))
        {
            string translated = Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize(res);

            if (styleController != null)
            {
                styleController.SetText(translated);
            }

            if (label != null)
            {
                label.label.text = translated;
            }
        }
    }
}
