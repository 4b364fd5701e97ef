/*
 * Creates plain rectangle markups: an MPRect of type RECT with its props loaded, placed by the
 * shared rectangle logic.
 */
using System;

public class RectangleMarkupCreationMode : RectMarkupCreationMode {
	public RectangleMarkupCreationMode(MarkupManager manager, Action onFinished): base(manager, onFinished) {
		
	}
	
	protected override MPRect Constuctor () {
        MPRect rect = new MPRect(MPRect.eType.RECT, manager.GetAuxData());        
        rect.LoadProps();         
		return rect;
	}	
}
