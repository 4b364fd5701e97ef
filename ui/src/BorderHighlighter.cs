/*
 * Tints every iGUIPanel under this object with one highlight colour and later puts back the colour
 * each panel had, with the Hightlighted flag from IHighlighter keeping the two calls paired.
 */
using UnityEngine;
using iGUI;
using ui.common;

public class BorderHighlighter : IHighlighter
{
    private iGUIPanel[] targets;
    private Color[] backup;

    public Color hightlightColor = Color.red;

    void Awake()
    {
        targets = GetComponentsInChildren<iGUIPanel>();
        // One saved colour per panel, in the same order as targets; panels added after Awake are
        // neither tinted nor restored.
        backup = new Color[targets.Length];
    }

    public override void HighLight()
    {
        // A second HighLight without a Restore returns here, so the saved colours are not
        // overwritten with the highlight colour.
        if (Hightlighted)
        {
            return;
        }

        int index = 0;
        foreach (var target in targets)
        {
            backup[index++] = target.backgroundColor;
            target.backgroundColor = hightlightColor;
        }

        Hightlighted = true;
    }

    public override void Restore()
    {
        // Restore does nothing when not highlighted, since the backup array holds no saved colours
        // before HighLight.
        if (!Hightlighted)
        {
            return;
        }

        int index = 0;
        foreach (var target in targets)
        {
            target.backgroundColor = backup[index++];
        }

        Hightlighted = false;
    }
}
