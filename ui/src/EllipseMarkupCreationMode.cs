/*
 * Creates ellipse markups: an MPRect of type ELLIPSE with its props loaded, placed by the
 * inherited rectangle logic.
 */
using System;


public class EllipseMarkupCreationMode: RectMarkupCreationMode {
	public EllipseMarkupCreationMode(MarkupManager manager, Action onFinished): base(manager, onFinished) {
		
	}
	
	protected override MPRect Constuctor () {
        MPRect rect = new MPRect(MPRect.eType.ELLIPSE, manager.GetAuxData());                
        rect.LoadProps();                 
		return rect;
	}	
}
