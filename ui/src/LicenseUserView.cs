/*
 * Unity component for one licence-user row, made of a clickable area, a text label and a two-state
 * animator. The model first calls ResetEvents and then re-attaches its handlers. It uses
 * AddOnWasSelectedAction for clicks and the two event properties, which forward to the area's
 * pointer-enter and pointer-exit delegates. Refresh sets the label and state, and Repaint places
 * the row vertically.
 */
using UnityEngine;
using System;
using ui5;
using UnityEngine.UI;
using UnityEngine.Events;

[RequireComponent(typeof(RectTransform))]
public class LicenseUserView : MonoBehaviour, IView5
{
  [SerializeField]
  private MultiStateAnimator multistate;
  
  [SerializeField]
  private NotifierButton area;

  [SerializeField]
  private ZText titleElement;

  private RectTransform rect;

  private void Awake()
  {
    // Until Awake has run, rect is null and Repaint does nothing.
    rect = transform as RectTransform;
  }

  public bool reparentOnRecycle
  {
    get
    {
      return false;
    }
  }

  #region base on click event, pointer events: highlight, normalize
  public void ResetEvents()
  {
    area.onClick.RemoveAllListeners();
    // Nulling the delegates drops every pointer handler, including those added through
    // OnWasHigglighted and OnPointerExit.
    area.onPointerEnter = null;
    area.onPointerExit = null;
    area.onPointerDown = null;
    area.onPointerUp = null;
  }
  #endregion

  #region Repaint & refresh...
  public void Repaint(float y)
  {
    if (rect == null)
      return;

    // y counts downward from the anchor: y = 60 gives anchoredPosition (0, -60), and x is always
    // 0.
    rect.anchoredPosition = new Vector2(0f, -y);
  }

  public void Refresh(string name, bool isHighlighted)
  {
    gameObject.name = string.Format("licenseUser: {0}", name);
    titleElement.text = name;
    // State 1 is highlighted and state 0 is normal.
    multistate.SetState(isHighlighted ? 1 : 0);
  }
  #endregion

  public void AddOnWasSelectedAction(UnityAction action)
  {
    area.onClick.AddListener(action);
  }

  #region Pointer events...
  public event Action OnWasHigglighted
  {
    add
    {
      area.onPointerEnter += value;
    }
    remove
    {
      area.onPointerEnter -= value;
    }
  }

  public event Action OnPointerExit
  {
    add
    {
      area.onPointerExit += value;
    }
    remove
    {
      area.onPointerExit -= value;
    }
  }
  #endregion
}
