/*
 * Draws and edits a text field on Unity's TextEditor state for a given control ID. Each call
 * copies the content text, rect, style and multiline flag into the editor, clamps cursor and
 * selection, keeps the single-line scroll offset around the cursor, then handles one event. Edits
 * are reported by setting GUI.changed and writing the new, length-limited text into content.text,
 * and FocusManager's HotControl tracks mouse capture for drags.
 */
namespace ui.text
{
    using global::ui.common;

    using UnityEngine;

    public static class Visualizer
    {
        /// <summary>
        /// Scratch content used only for measuring in RecalculateScrollOffset.
        /// </summary>
        private static GUIContent editorContent = new GUIContent();

        public static void TextField(Event current, Rect position, int id, GUIContent content, bool multiline, int maxLength, GUIStyle style)
        {
            var editor = GUIUtility.GetStateObject(typeof(TextEditor), id) as TextEditor;
            if (editor == null)
            {
                return;
            }

            // The editor text is reset from content on every call, so content holds the text and
            // the editor keeps only cursor, selection and scroll between calls.
            editor.text = ClampString(content.text, maxLength);

            editor.position = position;
            editor.style = style;
            editor.multiline = multiline;

            editor.controlID = id;

            // Clamping comes before scrolling because the text may be shorter than at the last
            // call, leaving the cursor past its end.
            editor.ClampPos2();

            editor.RecalculateScrollOffset();

            var changed = false;

            switch (current.type)
            {
                case EventType.MouseDown:
                    if (position.Contains(current.mousePosition))
                    {
                        // Capturing HotControl lets MouseDrag and MouseUp act on this field even
                        // outside its rect.
                        FocusManager.Instance.HotControl = id;
                        editor.MoveCursorToPosition(current.mousePosition);
                        // A click count of 2 selects a word and 3 a paragraph, when the skin
                        // settings allow; later drags then snap to words or paragraphs.
                        if (current.clickCount == 2 && GUI.skin.settings.doubleClickSelectsWord)
                        {
                            editor.SelectCurrentWord();
                            editor.DblClickSnap(TextEditor.DblClickSnapping.WORDS);
                            editor.MouseDragSelectsWholeWords(true);
                        }

                        if (current.clickCount == 3 && GUI.skin.settings.tripleClickSelectsLine)
                        {
                            editor.SelectCurrentParagraph();
                            editor.MouseDragSelectsWholeWords(true);
                            editor.DblClickSnap(TextEditor.DblClickSnapping.PARAGRAPHS);
                        }
                    }

                    break;
                case EventType.MouseUp:
                    if (FocusManager.Instance.HotControl == id)
                    {
                        editor.MouseDragSelectsWholeWords(false);
                        FocusManager.Instance.HotControl = 0;
                    }

                    break;
                case EventType.MouseDrag:
                    if (FocusManager.Instance.HotControl == id)
                    {
                        // With shift held the drag only moves the cursor; otherwise it extends the
                        // selection.
                        if (current.shift)
                        {
                            editor.MoveCursorToPosition(current.mousePosition);
                        }
                        else
                        {
                            editor.SelectToPosition(current.mousePosition);
                        }
                    }

                    break;
                case EventType.KeyDown:
                    // Navigation and editing keys the editor recognises are applied first; other
                    // keys fall through to character insertion.
                    if (editor.HandleKeyEvent(current))
                    {
                        changed = true;
                        content.text = editor.text;
                    }
                    else
                    {
                        // Tab is never inserted.
                        if (current.keyCode == KeyCode.Tab || current.character == '\t')
                        {
                            return;
                        }

                        var c = current.character;
                        // Newline is dropped in single-line fields unless Alt is held.
                        if (c == '\n' && !multiline && !current.alt)
                        {
                            return;
                        }

                        var font = style.font;
                        if (font == null)
                        {
                            font = GUI.skin.font;
                        }

                        // Characters missing from the style font, or from the skin font when the
                        // style has none, are ignored, except newline.
                        if (font.HasCharacter(c) || c == '\n')
                        {
                            editor.Insert(c);
                            changed = true;
                        }
                        else if (c == '\0' && Input.compositionString.Length > 0)
                        {
                            // A null character during IME composition deletes the current
                            // selection.
                            editor.ReplaceSelection(string.Empty);
                            changed = true;
                        }
                    }

                    break;
                case EventType.Repaint:
                    // Without keyboard focus the text is drawn by the style; the focused field is
                    // drawn through the editor with its cursor.
                    if (FocusManager.Instance.KeyboardControl != id)
                    {
                        style.Draw(position, content, id, false);
                    }
                    else
                    {
                        editor.DrawCursor(content.text);
                    }

                    break;
            }

            if (!changed)
            {
                return;
            }

            // The text is trimmed again because an insertion can push it past maxLength: with
            // maxLength 5, typing x at the end of hello leaves the editor at hellox but content at
            // hello.
            GUI.changed = true;
            content.text = ClampString(editor.text, maxLength);
        }

        private static string ClampString(string text, int maxLength)
        {
            // A negative maxLength means unlimited; maxLength 3 turns abcdef into abc, and
            // maxLength 0 turns any non-empty text into an empty string.
            if (string.IsNullOrEmpty(text) || maxLength < 0)
            {
                return text;
            }

            return text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }

        public static void ClampPos2(this TextEditor editor)
        {
            // Cursor and selection are kept between 0 and the text length; null or empty text pins
            // both to 0.
            var charsCount = string.IsNullOrEmpty(editor.text) ? 0 : editor.text.Length;
            editor.cursorIndex = Mathf.Clamp(editor.cursorIndex, 0, charsCount);
            editor.selectIndex = Mathf.Clamp(editor.selectIndex, 0, charsCount);
        }

        private static void RecalculateScrollOffset(this TextEditor editor)
        {
            // Multiline fields keep their scroll offset unchanged here.
            if (editor.multiline)
            {
                return;
            }

            editorContent.text = editor.text;
            var textRect = new Rect(0f, 0f, editor.position.width, editor.position.height);
            // The cursor position is computed in a rect at the origin, so it is relative to the
            // text start, like scrollOffset; textRect is then replaced by the padded field rect,
            // of which only the width is used below.
            editor.graphicalCursorPos = editor.style.GetCursorPixelPosition(textRect, editorContent, editor.cursorIndex);
            textRect = editor.style.padding.Remove(editor.position);
            // Despite its name this is the full text width, compared with the field width to
            // decide whether scrolling is needed at all.
            var maxScrollOffset = editor.style.CalcSize(editorContent).x;

            // Texts less that rect, no clipping is required
            if (maxScrollOffset < editor.position.width)
            {
                editor.scrollOffset.x = 0;
                return;
            }

            var newScrollOffset = editor.scrollOffset.x;
            const float Epsilon = 0.6f;

            // Scrolling to right if required.
            if (editor.graphicalCursorPos.x + Epsilon > editor.scrollOffset.x + textRect.width)
            {
                // With a textRect width of 100, offset 0 and the cursor at x 120, the offset
                // becomes 120 - 100 + 0.6 = 20.6; Epsilon keeps the cursor just inside the right
                // edge.
                newScrollOffset = editor.graphicalCursorPos.x - textRect.width + Epsilon;
            }

            // Scrolling to left if required.
            if (editor.graphicalCursorPos.x < editor.scrollOffset.x + editor.style.padding.left)
            {
                // The left check runs last, so if both apply it wins.
                newScrollOffset = editor.graphicalCursorPos.x - editor.style.padding.left;
            }

            // Writing only on a real change leaves the offset untouched when the cursor is already
            // visible.
            if (!Mathf.Approximately(newScrollOffset, editor.scrollOffset.x))
            {
                editor.scrollOffset.x = newScrollOffset;
            }
        }
    }
}
