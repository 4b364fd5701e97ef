/*
 * Wraps a ShapeInspectorModel for a text shape, giving the text inspector the text, background and
 * border settings as properties. Every property, method and the change event forward straight to
 * the inner model, which holds all state and does the actual changes to the shape.
 */
using System;
using aux;
using aux.MarkupHelper;
using iGUI;
using markup;
using UnityEngine;
using vim;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

public class MPRTextInspectorModel : ITextInspectorModel
{
    private ShapeInspectorModel model;

    public MPRTextInspectorModel(MarkupShape shape, MarkupManager manager)
    {
        // The inner model is created once here and is the one every member below delegates to.
        model = new ShapeInspectorModel(shape, manager);
    }

    public void SaveShapeProps()
    {
        // The model is created in the constructor, so this guard only matters if it is later
        // cleared.
        if (model != null) { model.SaveShapeProps(); }
    }

    public event Action OnModelWasChanged
    {
        // Handlers are stored on the inner model, so removing them must also go through this
        // wrapper or the inner model.
        add { model.OnModelWasChanged += value; }
        remove { model.OnModelWasChanged -= value; }
    }

    public ColorTypeEnum TextColor
    {
        get { return model.TextColor; }
        set { model.TextColor = value; }
    }

    public int TextSize
    {
        get { return model.TextSize; }
        set { model.TextSize = value; }
    }

    public TextAlignmentEnum TextAlignment
    {
        get { return model.TextAlignment; }
        set { model.TextAlignment = value; }
    }

    public void ChangeTextSize(float modifier)
    {
        model.ChangeTextSize(modifier);
    }

    public ColorTypeEnum BackgroundColor
    {
        get { return model.BackgroundColor; }
        set { model.BackgroundColor = value; }
    }

    public OpacityTypeEnum BackgroundOpacity
    {
        get { return model.BackgroundOpacity; }
        set { model.BackgroundOpacity = value; }
    }


    public ColorTypeEnum BorderColor
    {
        get { return model.BorderColor; }
        set { model.BorderColor = value; }
    }

    public LineTypeEnum BorderLineType
    {
        get { return model.BorderLineType; }
        set { model.BorderLineType = value; }
    }


    public int BorderWeight
    {
        get { return model.BorderWeight; }
        set { model.BorderWeight = value; }
    }

    public void ChangeBorderWeight(float speed)
    {
        model.ChangeBorderWeight(speed);
    }
}
