/*
 * Declares shared interfaces for elements with a settable background color, basic sheet views with
 * zoom, fit, focus and saved zoom, and filter sets that open, hide, reset and report edits and
 * selection changes.
 */
using System;
using UnityEngine;
using iGUI;

public interface IGotBackground
{
	void SetBackground(Color color); 
}

/// <summary>
/// Extends gesture handling, so every basic sheet view also receives click, drag and zoom input.
/// </summary>
public interface IBasicSheetView : IGestureHandler
{
	void ZoomIn();
	void ZoomOut();
    bool Visible { get; set; }
    void Clear();
    void FitToScreen(Rect fitRect);
    void SaveZoom();
    void RestoreZoom();
    void FocusOnRect(Rect rect);
	bool IsPDVF(); 
}

public interface IFilterSet
{
	iGUIElement container { get; }

	event Action onEdit;

	event Action onDone;

	event Action onSelectedChanged;

	void SetTextAnchor(iGUIElement elem, bool centerOnElement);

	void ClearSelected();

	void Reset();

	void ToggleTopBorder(bool enable);

	/// <summary>
	/// The set opens to the given height and order and signals completion through onFinish.
	/// </summary>
	void Open(float height, int order, Action onFinish);

	void Hide();

	bool Blocked { get; set; }

	/// <summary>
	/// Reports whether the set holds changes, independent of the onEdit and onDone events.
	/// </summary>
	bool HasChanges();
}
