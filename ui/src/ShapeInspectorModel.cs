/*
 * Lets an inspector read and edit the style of one markup shape. Each setter returns early on an
 * unchanged value. Otherwise it gives the old and new values to the MarkupManager to record,
 * assigns the new value and raises OnModelWasChanged. Thickness, arrow size and text size are
 * clamped first, and thickness and text size also capture position data around the change for
 * their history entries. Integer properties scale the float values for display, and the Change
 * methods adjust a size continuously from a speed and the frame's delta time.
 */
using UnityEngine;
using System;

public class ShapeInspectorModel
{  
    /// <summary>
    /// Never replaced after construction. Only SaveShapeProps checks it for null; every other
    /// member dereferences it directly.
    /// </summary>
    private MarkupShape shape;    
    private MarkupManager manager;        
    private Action onModelWasChanged;    
    public event Action OnModelWasChanged {
		add { onModelWasChanged += value; }
		remove { onModelWasChanged -= value; }
	}
    
    #region constructor and destructor
    public ShapeInspectorModel (MarkupShape shape, MarkupManager manager) {
        this.shape = shape;                                                        
        this.manager = manager;                                              
    }    
    #endregion
    
    public void SaveShapeProps() {     
        if(shape == null) {
            Debug.LogError("SaveShapeProps shape == null");
        } else {
            shape.SaveProps();            
        }        
    }
    
    #region background color and opacity
    public markup.ColorTypeEnum BackgroundColor {
        get {
            return shape.eFillColor;
        }
        set {
            if (shape.eFillColor == value) {
                return;
            }
            // The manager receives the old value before it is overwritten, so the history gets
            // both sides of the change.
            manager.SaveMarkupFillColorPropChanged(shape, shape.eFillColor, value);
			shape.eFillColor = value;            
            if(onModelWasChanged != null) {
                onModelWasChanged();
            }
        }
    }
    
    public markup.OpacityTypeEnum BackgroundOpacity {
        get {
            return shape.eOpacity;
        }        
        set {
            if (shape.eOpacity == value) {
                return;
            }
            manager.SaveMarkupOpacityPropChanged(shape, shape.eOpacity, value);            
            shape.eOpacity = value;                   
            if(onModelWasChanged != null) {
                onModelWasChanged();
            }
        }
    }
    #endregion
    
    #region border props
    public markup.ColorTypeEnum BorderColor {
        get {
            return shape.eStrokeColor;
        }        
        set {
            if (shape.eStrokeColor == value) {
                return;
            }
            manager.SaveMarkupStrokeColorPropChanged(shape, shape.eStrokeColor, value);
            shape.eStrokeColor = value;
            if(onModelWasChanged != null) {
                onModelWasChanged();
            }
        }
    }
    
    public markup.LineTypeEnum BorderLineType {
        get {
            return shape.eStrokeType;
        }         
        set {
            if (shape.eStrokeType == value) {
                return;
            }
            manager.SaveMarkupStrokeTypePropChanged(shape, shape.eStrokeType, value);
            shape.eStrokeType = value;
            if(onModelWasChanged != null) {
                onModelWasChanged();
            }
        }
    }
    
    private void ChangeThickness(float val) {
        // Clamped to the shape's own limits. A value within Approximately of the current one
        // records no history.
        float v = Mathf.Clamp( val, shape.minThickness, shape.maxThickness);
        if (Mathf.Approximately (shape.strokeThickness, v)) {
            return;
        }
        // SavePositionData runs before the assignment and GetChangePositionData after it, so the
        // two calls bracket the thickness change. The resulting data goes to history together with
        // the old and new values.
        shape.SavePositionData();
        float old = shape.strokeThickness;
        shape.strokeThickness = v;
        
        MarkupShape.ChangePositionData pos = shape.GetChangePositionData();        
        manager.SaveMarkupStrokeSizeHistory(shape, pos, old, v);
    }
    
    public int BorderWeight {
        get {
            // Shown as an integer: the thickness times thiknessToInt, rounded.
            return Mathf.RoundToInt(shape.strokeThickness * shape.thiknessToInt);
        }        
        set {
            // The setter raises the event even when the clamped value equals the current one and
            // nothing is recorded.
            float res = value / shape.thiknessToInt;
            ChangeThickness(res);
            if(onModelWasChanged != null) {
                onModelWasChanged();
            }
        }
    }
    
    public void ChangeBorderWeight(float speed) {
        // A zero speed does nothing. Otherwise MarkupShape.ChangeThickness derives the new
        // thickness from the current one, the speed and Time.deltaTime, so each step depends on
        // the frame's duration.
        if(Mathf.Approximately(speed, 0)) {
            return;
        }
        float t = MarkupShape.ChangeThickness(shape.strokeThickness, speed, Time.deltaTime);             
        ChangeThickness(t);
        if(onModelWasChanged != null) {
            onModelWasChanged();
        }
    }
    #endregion
    
    #region Arrowheads section
    public markup.ArrowheadTypeEnum StartArrowheadType {
        get {
            return shape.eArrowStart;
        }         
        set {
            if (shape.eArrowStart == value) {
                return;
            }
            manager.SaveMarkupArrowStartPropChanged(shape, shape.eArrowStart, value);
            shape.eArrowStart = value;
            if(onModelWasChanged != null) {
                onModelWasChanged();
            }
        }
    }
    
    public markup.ArrowheadTypeEnum EndArrowheadType {
        get {
            return shape.eArrowEnd;
        }        
        set {
            if (shape.eArrowEnd == value) {
                return;
            }
            manager.SaveMarkupArrowEndPropChanged(shape, shape.eArrowEnd, value);
            shape.eArrowEnd = value;
            if(onModelWasChanged != null) {
                onModelWasChanged();
            }
        }
    }
    
    private void ChangeArrowSize(float val) {
        // Arrow size uses the fixed bounds 0.1 to 5 instead of limits from the shape, and no
        // position data is saved for it.
        float v = Mathf.Clamp(val, 0.1f, 5f);
        if (Mathf.Approximately (shape.arrowSize, v)) {
            return;
        }
        manager.SaveMarkupArrowSizePropChanged(shape, shape.arrowSize, v);
        shape.arrowSize = v;
    }
    
    public int ArrowheadSize {
        get {
            // Displayed as a percentage: 2.5 shows as 250, and setting 1000 stores 5 after
            // clamping.
            return Mathf.RoundToInt(shape.arrowSize * 100f);            
        }
        set {
            float res = value / 100f;
            ChangeArrowSize(res);
            if(onModelWasChanged != null) {
                onModelWasChanged();
            }
        }
    }
    
    public void ChangeArrowheadSize(float speed) {
        if(Mathf.Approximately(speed, 0)) {
            return;
        }
        float t = MarkupShape.ChangeArrowSize(shape.arrowSize, speed, Time.deltaTime);             
        ChangeArrowSize(t);
        if(onModelWasChanged != null) {
            onModelWasChanged();
        }
    }
    #endregion
    
    #region text related section
    public markup.ColorTypeEnum TextColor {
        get {
            return shape.eTextColor;
        }        
        set {
            if (shape.eTextColor == value) {
                return;
            }
            manager.SaveMarkupTextColorPropChanged(shape, shape.eTextColor, value);
            shape.eTextColor = value;
            if(onModelWasChanged != null) {
                onModelWasChanged();
            }
        }
    }
    
    public markup.TextAlignmentEnum TextAlignment {
        get {
            return shape.textAlignment;
        }        
        set {
            if (shape.textAlignment == value) {
                return;
            }
            manager.SaveMarkupTextAlignmentPropChanged(shape, shape.textAlignment, value);
            shape.textAlignment = value;
            if(onModelWasChanged != null) {
                onModelWasChanged();
            }
        }
    }
        
    private void InnerChangeTextSize(float val) {
        // Follows the same pattern as ChangeThickness, but with the shape's text size limits and
        // SaveMarkupTextSizeHistory.
        float v = Mathf.Clamp(val, shape.minTextSize, shape.maxTextSize);
        if (Mathf.Approximately (shape.textSize, v)) {
            return;
        }
        shape.SavePositionData();
        float old = shape.textSize;
        shape.textSize = v;
        
        MarkupShape.ChangePositionData pos = shape.GetChangePositionData();
        manager.SaveMarkupTextSizeHistory(shape, pos, old, v);                
    }
    
    public int TextSize {
        get {
            // The text size times textSizeToInt, rounded to the nearest integer.
            return Mathf.RoundToInt(shape.textSize * shape.textSizeToInt);
        }        
        set {
            float res = value / shape.textSizeToInt;
            InnerChangeTextSize(res);
            if(onModelWasChanged != null) {
                onModelWasChanged();
            }
        }
    }
    
    public void ChangeTextSize(float speed) {
        if(Mathf.Approximately(speed, 0)) {
            return;
        }
        // Unlike the thickness path, the new size here comes from an instance method of the shape.
        float t = shape.ChangeTextSize(shape.textSize, speed, Time.deltaTime);                
        InnerChangeTextSize(t);
        if(onModelWasChanged != null) {
            onModelWasChanged();
        }
    }
    #endregion
}
