/*
 * Full sheet view adding document rectangle, move to position, width in points, markup container
 * attach and detach, sheet path and extents, right margin and a double-click event.
 */
using System;
using iGUI;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public interface ISheetView : IBasicSheetView, IGestureHandler
{
    UnityEngine.Rect GetDocumentRect();
    void MoveToPosition(Vector2 pos);
	float GetPointsWidth();
    void SetMarkupContainer(ISheetControl mup);
    void PopMarkupContainer(ISheetControl mup);

    event Action OnDoubleClick;
    string SheetPath { get; }
    Vector2 SheetExtents { get; }

    void SetRightMargin(float margin);
}
