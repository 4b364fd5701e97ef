/*
 * Adapts a shape to the callout and arrow inspector interfaces by forwarding every property, step
 * method and the change event to one wrapped ShapeInspectorModel. The callout's line color, type
 * and weight read and write that model's border settings.
 */
using System;
using markup;

public class MPCalloutInspectorModel : ICalloutInspectorModel, IArrowInspectorModel, IInspectorModel
{
    ShapeInspectorModel model;

    public MPCalloutInspectorModel(MarkupShape shape, MarkupManager manager)
	{
        model = new ShapeInspectorModel(shape, manager);
    }

    public void SaveShapeProps()
    {
        if (model != null)
            model.SaveShapeProps();
    }

    /// <summary>
    /// Handlers are attached to the wrapped model's event itself, so removal must pass the same
    /// delegate to detach it.
    /// </summary>
    public event Action OnModelWasChanged
    {
        add { model.OnModelWasChanged += value; }
        remove { model.OnModelWasChanged -= value; }
    }

    // CALLOUT INSPECTOR MODEL

    public ColorTypeEnum LineColor { get { return model.BorderColor; } set { model.BorderColor = value; } }

    public LineTypeEnum LineType { get { return model.BorderLineType; } set { model.BorderLineType = value; } }

    public int LineWeight { get { return model.BorderWeight; } set { model.BorderWeight = value; } }
    /// <summary>
    /// Delegates the step to the border weight, so LineWeight reflects the change afterwards.
    /// </summary>
    public void ChangeLineWeight(float speed) { model.ChangeBorderWeight(speed); }

    public ArrowheadTypeEnum StartArrowheadType { get { return model.StartArrowheadType; } set { model.StartArrowheadType = value; } }
    public ArrowheadTypeEnum EndArrowheadType { get { return model.EndArrowheadType; } set { model.EndArrowheadType = value; } }
	public int ArrowheadSize { get { return model.ArrowheadSize; } set { model.ArrowheadSize = value; } }
    public void ChangeArrowheadSize(float modifier) { model.ChangeArrowheadSize(modifier); }

    public ColorTypeEnum TextColor { get { return model.TextColor; } set { model.TextColor = value; } }

    public int TextSize { get { return model.TextSize; } set { model.TextSize = value; } }

    public TextAlignmentEnum TextAlignment { get { return model.TextAlignment; } set { model.TextAlignment = value; } }
    public void ChangeTextSize(float modifier) { model.ChangeTextSize(modifier); }

    public ColorTypeEnum BackgroundColor { get { return model.BackgroundColor; } set { model.BackgroundColor = value; } }

    public OpacityTypeEnum BackgroundOpacity { get { return model.BackgroundOpacity; } set { model.BackgroundOpacity = value; } }

}
