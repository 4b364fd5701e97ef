/*
 * Lays out a message composer: a stack of attachment rows above a multiline text field, inside a
 * scroll view. AddAttach clones the row prefab under the container. Deleting a row or clearing
 * destroys rows, renumbers the remaining names and recomputes the layout. RepositionContent puts
 * the text below the rows, sizes it to its wrapped text, updates the scroll area and raises
 * contentRepositioned for the parent. Text edits trigger layout only when the wrapped height
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using ui.text;
using UnityEngine;
using vim;


public class MarkerMessageContent : MonoBehaviour
{
  public enum eAttachType
  {
    PDF,
    PHOTO,
    IMG
  }

  public class Attach
  {
    public vim.Marker.AttachmentComment attach;
    public eAttachType type;

    public Attach(vim.Marker.AttachmentComment attach, eAttachType type)
    {
      this.attach = attach;
      this.type = type;
    }
  }



  [SerializeField]
  private MarkerMessageAttach attachPrefab;

  [SerializeField]
  private MultilineField text;

  [SerializeField]
  private iGUIElement attachesContainer;

  [SerializeField]
  private iGUIScrollView scroll;


  public event Action contentRepositioned;
  public event Action enterPressed;


  /// <summary>
  /// Rows in display order; each row's position here matches the three-digit index at the start of
  /// its object name.
  /// </summary>
  public List<MarkerMessageAttach> attaches { get; private set; }

  /// <summary>
  /// Wrapped text height from the previous edit, used to skip layout when typing doesn't add or
  /// remove a line.
  /// </summary>
  private float lastTextHeight;




  private void Awake()
  {
    attaches = new List<MarkerMessageAttach>();

    text.valueChangeCallback += OnMessageTextChanged;
    text.enterKeyCallback += x => { if (enterPressed != null) enterPressed(); };
  }

  public bool isTextFocused()
  {
    return text.Focused;
  }

  public void SetFocusOnText()
  {
    text.focus();
  }

  public void UnfocusText()
  {
    text.unFocus();
  }

  public void AddAttach( Attach attachEnvelope )
  {
    var attachObject = Instantiate( attachPrefab.gameObject );
    var attach = attachObject.GetComponent<MarkerMessageAttach>();
    // Prefixes the clone's name with its zero-padded index; for example, the third row gets "002."
    // in front of the prefab clone name, and RepositionAttaches later rewrites this prefix.
    attachObject.name = string.Format( "{0:000}.{1}", attaches.Count, attachObject.name );

    attachObject.transform.parent = attachesContainer.transform;
    attach.Init( attachEnvelope );
    attach.deleteClicked += () => OnAttachDeleteClicked( attach );

    attaches.Add( attach );

    RepositionContent();
    SetFocusOnText();
  }

  public void SetText( string str )
  {
    text.Value = str;
  }

  public string GetText()
  {
    return text.Value;
  }

  public float areaHeight { get { return scroll.areaHeight; } }

  public void ClearOnSend()
  {
    Clear( false );
  }

  public void Clear()
  {
    Clear( true );
  }

  /// <summary>
  /// ClearOnSend passes false, which leaves the attachment data buffers undisposed, while Clear
  /// passes true and frees them. Either way every row is detached and destroyed and the text is
  /// emptied.
  /// </summary>
  private void Clear( bool dispose )
  {
    attaches.ForEach(
      attach =>
      {
        if (dispose)
          attach.Dispose();
        attach.transform.parent = null;
        Destroy( attach.gameObject );
      }
    );

    text.Value = string.Empty;
    attaches.Clear();

    RepositionAttaches();
    RepositionContent();
  }

  private void OnAttachDeleteClicked( MarkerMessageAttach attach )
  {
    attach.Dispose();
    attach.transform.parent = null;
    Destroy( attach.gameObject );

    attaches.Remove( attach );

    RepositionAttaches();
    RepositionContent();
  }

  private void RepositionAttaches()
  {
    // Skips the four-character "NNN." prefix written by AddAttach; after row 000 is deleted, the
    // row named "001.X" becomes "000.X".
    var nameOffset = 4;
    for (var i = 0; i < attaches.Count; i++)
    {
      var name = attaches[i].gameObject.name;
      attaches[i].gameObject.name = string.Format( "{0:000}.{1}", i, name.Substring( nameOffset ) );
    }

    attachesContainer.refreshRect();
  }

  private void OnMessageTextChanged( TextControl text )
  {
    var textContent = new GUIContent( text.Value );
    var textHeight = text.Style.CalcHeight( textContent, text.getAbsoluteRectNonScaled().width );
    if (lastTextHeight != textHeight)
    {
      lastTextHeight = textHeight;
      RepositionContent();
    }
  }

  private void RepositionContent()
  {
    const int ATTACH_Y_OFFSET = 38;
    // Y position of upper element
    var upperBorder = 0f;
    var elementY = 0f;


    // Height taken by attaches
    if (attaches.Any())
    {
      // Each row takes 38 units plus a 1-unit gap, so two rows push the text field down to y = 78.
      elementY += attaches.Count * (ATTACH_Y_OFFSET + 1);
    }

    upperBorder += elementY;


    // Set message text container position
    elementY = 0;
    elementY += upperBorder;
    text.setY( elementY );

    // Calculate size of message text container
    var textContent = new GUIContent( text.Value );
    var textHeight = text.Style.CalcHeight( textContent, text.getAbsoluteRectNonScaled().width );
    textHeight += 17;
    text.setHeight( textHeight );

    upperBorder += textHeight;


    // Set scroller parameters
    var oldAreaHeight = scroll.areaHeight;
    scroll.areaHeight = upperBorder;

    // Scroll by the change of content height
    var delta = upperBorder - oldAreaHeight;
    // Shifts the scroll position by the change in content height; adding a row grows the area by
    // 39 and moves the scroll position down by 39.
    scroll.setVerticalScrollPosition( scroll.scrollPosition.y + delta );

    // Tell to parent about that 
    // controls was repositioned
    contentRepositioned();
  }
}
