/*
 * Maps cursor kinds to textures assigned in the inspector and applies them through Unity's Cursor
 * API. Static SetCursor reaches the single instance through aux.Singleton and falls back to eNONE
 * when the pointer is off screen. SetCursor2 applies a change only when the kind differs from the
 * last one applied. The lookup table is filled in Awake; until then it is empty and every request
 * is ignored.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;

public class CursorManager : MonoBehaviour
{
    public enum CURSOR
    {
        eNONE,
        eCAN_SELECT,
        eMOVE,
        eDRAG,
        eROTATE,
        eCREATING,
        /// <summary>
        /// eHAND and eHAND_HOLD have explicit values 9 and 10, so the values 6 to 8 belong to no
        /// member.
        /// </summary>
        eHAND = 9,
        eHAND_HOLD =10
    }

    [SerializeField]
    CursorArea.CursorData MarkupCanSelectCursor;
    [SerializeField]
    CursorArea.CursorData MarkupMoveCursor;
    [SerializeField]
    CursorArea.CursorData MarkupDragCursor;
    [SerializeField]
    CursorArea.CursorData MarkupRotateCursor;
    [SerializeField]
    CursorArea.CursorData MarkupCreatingCursor;
    [SerializeField]
    CursorArea.CursorData SheetHandCursor;
    [SerializeField]
    CursorArea.CursorData SheetHoldHandCursor;

    /// <summary>
    /// Any kind other than eNONE is shown only while the pointer lies within the screen rect;
    /// otherwise the default cursor is requested.
    /// </summary>
    static public void SetCursor(CURSOR cursor)
    {
        if (cursor != CURSOR.eNONE)
        {
            Rect r = new Rect(0,0, Screen.width, Screen.height);
            Vector2 mousePos = Input.mousePosition;
            mousePos.y = Screen.height - mousePos.y;
            if (r.Contains(mousePos))
            {
                aux.Singleton<CursorManager>.Instance.SetCursor2(cursor);
            }
            else
            {
                aux.Singleton<CursorManager>.Instance.SetCursor2(CURSOR.eNONE);
            }
        }
        else
        {
            aux.Singleton<CursorManager>.Instance.SetCursor2(CURSOR.eNONE);
        }

    }

    /// <summary>
    /// Kind last applied. It starts at eNONE, the enum default, so a first request for eNONE is
    /// skipped.
    /// </summary>
    CURSOR lastCursor;
    Dictionary <CURSOR,CursorArea.CursorData> cursors = new Dictionary<CURSOR,CursorArea.CursorData>();
    void Awake()
    {
        // eNONE maps to null, which makes the private SetCursor restore the system cursor.
        cursors[CURSOR.eNONE] = null;
        cursors[CURSOR.eCAN_SELECT] = MarkupCanSelectCursor;
        cursors[CURSOR.eDRAG] = MarkupDragCursor;
        cursors[CURSOR.eMOVE] = MarkupMoveCursor;
        cursors[CURSOR.eROTATE] = MarkupRotateCursor;
        cursors[CURSOR.eCREATING] = MarkupCreatingCursor;
        cursors[CURSOR.eHAND] = SheetHandCursor;
        cursors[CURSOR.eHAND_HOLD] = SheetHoldHandCursor;
    }

    /// <summary>
    /// Repeated requests for the same kind, and kinds missing from the table, leave the cursor
    /// unchanged.
    /// </summary>
    public void SetCursor2(CURSOR cursor)
    {
        if (lastCursor != cursor && cursors.ContainsKey(cursor))
        {
            lastCursor = cursor;
            SetCursor(cursors[cursor]);
        }
    }
    /// <summary>
    /// Returns the data of the last applied kind, which is null for eNONE.
    /// </summary>
    static public CursorArea.CursorData GetCurrentCursorData()
    {
        CursorManager man = aux.Singleton<CursorManager>.Instance;
        if (man.cursors.ContainsKey(man.lastCursor))
        {
            return man.cursors[man.lastCursor];
        }
        return null;
    }

    private void SetCursor(CursorArea.CursorData data)
    {
        if (data != null && data.texture != null)
        {
            Texture2D tex = data.texture;
            // The hotspot is the pivot scaled by texture size; a 32x32 texture with pivot
            // (0.5,0.5) gets hotspot (16,16).
            Cursor.SetCursor(tex, new Vector2(tex.width * data.pivot.x, tex.height * data.pivot.y), CursorMode.Auto);
        }
        else
        {
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }
    }
}
