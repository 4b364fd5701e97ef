/*
 * Creates text markups: an MPRect of type TEXT with its props loaded, placed by the shared
 * rectangle logic.
 */
using System;

public class TextMarkupCreationMode: RectMarkupCreationMode {

	public TextMarkupCreationMode(MarkupManager manager, Action onFinished): base(manager, onFinished) {
		
	}
	
	protected override MPRect Constuctor () {
		MPRect rect = new MPRect(MPRect.eType.TEXT, manager.GetAuxData());                        		
        rect.LoadProps(); 
		return rect;
	}
}
