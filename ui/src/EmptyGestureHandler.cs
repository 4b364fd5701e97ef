using UnityEngine;
using aux;
using vim;
using Vector2 = UnityEngine.Vector2;

///<summary>
///   GestureRecognizer1차적인 제스쳐(동작) 분류
///   입력이벤트 : Mouse.cs, GestureRecognizer2차동작인식
///   GestureRecognizer1 입력
///   GestureRecognizer1 -> MController(IGestureHandler) (1차 입력에 의한 2차 입력)
///   MController : GestureRecognizer Controller
///
///   입력이벤트순서
///     mousedown -> press -> click
///          |            |         |
///        blkclk    drag     okmouse
///
///      MMarkup -> Selection -> MMarkupManager
///
///   객체들에 이벤트 전달
///     Page 영역인지 ?  UIController에서 판단함.
///     Mdown을 막을건지 MController에서 판단
///     Click을 막을건지 Press를 할건지 판단  MController에서 판단
///     
/// </summary>
///
public class EmptyGestureHandler : IGestureHandler
{
	/// <summary>
	/// Handler that consumes nothing: every query returns false so input falls through to whatever
	/// handles it next.
	/// </summary>
	public bool BlockMouseDown ( Vector2 mouse ) { return false; }
	public bool Click          ( Vector2 mouse ) { return false; }
	public bool DoubleClick    ( Vector2 mouse ) { return false; }
    public bool Press          ( Vector2 mouse ) { return false; }
	/// <summary>
	/// Hover still resets the cursor, so leaving a region that set a hand or drag cursor does not
	/// leave that cursor stuck.
	/// </summary>
	public bool Hover          ( Vector2 mouse ) { CursorManager.SetCursor(CursorManager.CURSOR.eNONE); return false; }
	public bool DragStart      ( Vector2 mouseFrom, Vector2 delta ) { return false; }
    /// <summary>
    /// Drag and FinishDrag do nothing because DragStart never claims the drag.
    /// </summary>
    public void Drag           ( Vector2 mouseFrom, Vector2 delta ) {    }
	public void FinishDrag     ( ) { }
	public bool ZoomWheel      ( Vector2 center, float value ) { return false; }
	public bool ZoomGesture    ( Vector2 center, float value ) { return false; }
}
