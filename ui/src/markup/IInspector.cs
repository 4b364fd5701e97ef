/*
 * Contracts for the markup editing panel: an IInspector is shown with an IInspectorModel, and the
 * model kinds for arrows, callouts, primitive shapes and text expose style values typed by the
 * markup enums. Models raise OnModelWasChanged and expose SaveShapeProps. The inspector raises
 * OnDelete and OnWantsToBeClosed for its owner and can be redrawn with ForceRefresh.
 */
using System.Collections.Generic;

namespace markup
{
    public interface IArrowInspectorModel : IInspectorModel
    {
        ColorTypeEnum LineColor { get; set; }
        int LineWeight { get; set; }
        LineTypeEnum LineType { get; set; }
        ArrowheadTypeEnum StartArrowheadType { get; set; }
        ArrowheadTypeEnum EndArrowheadType { get; set; }
        int ArrowheadSize { get; set; }
        /// <summary>
        /// Both Change methods take a float modifier while the stored values are ints, so how a
        /// modifier becomes a new integer is left to the implementation.
        /// </summary>
        void ChangeLineWeight(float modifier);
        void ChangeArrowheadSize(float modifier);
    }

    /// <summary>
    /// Listing IInspectorModel again is redundant because IArrowInspectorModel already inherits it.
    /// A callout model has every arrow member plus text and background styling.
    /// </summary>
    public interface ICalloutInspectorModel : IArrowInspectorModel, IInspectorModel
    {
        ColorTypeEnum TextColor { get; set; }
        int TextSize { get; set; }
        TextAlignmentEnum TextAlignment { get; set; }
        ColorTypeEnum BackgroundColor { get; set; }
        OpacityTypeEnum BackgroundOpacity { get; set; }
        void ChangeTextSize(float modifier);
    }
    
    /// <summary>
    /// Панель редактирования объектов разметки
    /// </summary>
    public interface IInspector
    {
        event System.Action OnDelete;
        event System.Action OnWantsToBeClosed;
        /// <summary>
        /// Модель, данные которой инспектор отображает, если они доступны для редактирования.
        /// </summary>
        IInspectorModel Model { get; set; }
        bool IsVisible { get; set; }
        void Show(IInspectorModel model);
        List<iGUI.iGUIElement> GetComboboxes();
        void ForceRefresh();
    }

    /// <summary>
    /// Модель, данные которой инспектор отображает, если они доступны для редактирования.
    /// </summary>
    public interface IInspectorModel
    {
        event System.Action OnModelWasChanged;
        void SaveShapeProps();
    }

    public interface IPrimitiveInspectorModel : IInspectorModel
    {
        ColorTypeEnum BackgroundColor { get; set; }
        OpacityTypeEnum BackgroundOpacity { get; set; }

        ColorTypeEnum BorderColor { get; set; }
        int BorderWeight { get; set; }
        LineTypeEnum BorderLineType { get; set; }
        void ChangeBorderWeight(float modifier);
    }

    /// <summary>
    /// Declares the same background and border members as IPrimitiveInspectorModel without
    /// inheriting it, so a text model cannot be passed where a primitive model is expected.
    /// </summary>
    public interface ITextInspectorModel : IInspectorModel
    {
        ColorTypeEnum TextColor { get; set; }
        int TextSize { get; set; }
        TextAlignmentEnum TextAlignment { get; set; }
        ColorTypeEnum BackgroundColor { get; set; }
        OpacityTypeEnum BackgroundOpacity { get; set; }
        ColorTypeEnum BorderColor { get; set; }
        int BorderWeight { get; set; }
        LineTypeEnum BorderLineType { get; set; }
        void ChangeTextSize(float modifier);
        void ChangeBorderWeight(float modifier);
    }
}
