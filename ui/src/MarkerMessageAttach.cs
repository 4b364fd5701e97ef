/*
 * Shows one attachment row in the message composer. Init stores the attachment wrapper and shows
 * its file name, the delete button raises deleteClicked, and Dispose releases the attachment's
 * data buffers and drops the wrapper.
 */
using System;
using amazon.lib;
using iGUI;
using ui.text;
using UnityEngine;
using vim;


public class MarkerMessageAttach : MonoBehaviour
{
  [SerializeField]
  private iGUILabel label;

  [SerializeField]
  private iGUIElementController deleteButton;



  public event Action deleteClicked;


  public MarkerMessageContent.Attach attachEnvelope { get; private set; }




  public void Init(MarkerMessageContent.Attach attachEnvelope)
  {
    this.attachEnvelope = attachEnvelope;

    SetText(attachEnvelope.attach.Filename);
  }

  private void Awake()
  {
    deleteButton.clickCallback2 += OnDeleteClicked;
  }

  private void OnDeleteClicked()
  {
    if (deleteClicked != null)
      deleteClicked();
  }

  private void SetText( string text )
  {
    label.label.text = text;
  }


  /// <summary>
  /// Frees the original and small data when present, then nulls attachEnvelope, so Init must run
  /// first and a second call would dereference null.
  /// </summary>
  public void Dispose()
  {
    if (attachEnvelope.attach.Data_original != null)
      attachEnvelope.attach.Data_original.Dispose();
    if (attachEnvelope.attach.Data_small != null)
      attachEnvelope.attach.Data_small.Dispose();

    attachEnvelope = null;
  }


}
