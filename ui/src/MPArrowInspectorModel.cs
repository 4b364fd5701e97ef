/*
 * Wraps a ShapeInspectorModel created for the given shape and manager and exposes it as
 * IArrowInspectorModel. Every property, change method and the OnModelWasChanged event forwards
 * straight to that inner model.
 */
using UnityEngine;
using System;
using aux;
using iGUI;
using markup;
using vim;

public class MPArrowInspectorModel : IArrowInspectorModel
{
	//--------------------------------------------------------------------------------
	
    public ColorTypeEnum LineColor        { get {return _model.BorderColor;     } set { _model.BorderColor = value;     }}
    public LineTypeEnum LineType          { get {return _model.BorderLineType;  } set { _model.BorderLineType = value;  }}
    public int LineWeight                 { get {return _model.BorderWeight;    } set { _model.BorderWeight = value;    }}
	public ArrowheadTypeEnum StartArrowheadType { get { return _model.StartArrowheadType; } set { _model.StartArrowheadType = value;    }}
	public ArrowheadTypeEnum EndArrowheadType   { get { return _model.EndArrowheadType; } set { _model.EndArrowheadType = value;    }}
	public int ArrowheadSize { get{ return _model.ArrowheadSize; } set{ _model.ArrowheadSize = value; }}
	
    public void ChangeLineWeight( float speed )
    {
        _model.ChangeBorderWeight( speed );
    }
	public void ChangeArrowheadSize( float modifier )
	{
		_model.ChangeArrowheadSize( modifier );
	}
	//--------------------------------------------------------------------------------
	ShapeInspectorModel _model;
	/// <summary>
	/// Subscriptions are stored on the inner model, so removal must use the same handler through
	/// this event or the inner model.
	/// </summary>
	public event Action OnModelWasChanged
	{
		add { _model.OnModelWasChanged += value; }
		remove { _model.OnModelWasChanged -= value; }
	}
	
	/// <summary>
	/// MPArrow.CallInspector builds a new wrapper, and so a new inner model, each time the
	/// inspector is shown.
	/// </summary>
	public MPArrowInspectorModel ( MarkupShape shape, MarkupManager manager )
	{
		_model = new ShapeInspectorModel( shape, manager );
	}
	
	//--------------------------------------------------------------------------------

	public void SaveShapeProps ()
	{
		if ( _model != null )
			_model.SaveShapeProps();
	}
	
}
