/*
 * A list row that puts the item's name on its button and shows selection through the multi-state
 * animator, with state 1 for selected and 0 for not. It is placed vertically by a downward offset.
 */
using UnityEngine;
using UnityEngine.UI;
using ui5;

public class SelectableView : MonoBehaviour, IView5
{
  [SerializeField]
  RectTransform rect;
  [SerializeField]
  MultiStateAnimator multistate;
  public TextButton5 btn;

  [System.NonSerialized]
  public ISelectableData data;
  public bool reparentOnRecycle { get { return true; } }

  public void ResetEvents ()
  {
    btn.onClick.RemoveAllListeners ();
  }

  public void Repaint (float y)
  {
    // y grows downward, so y = 30 places the row at anchored position (0, -30).
    rect.anchoredPosition = new Vector2 (0, -y);
  }
    
  public void Refresh (ISelectableData data, bool selected = false)
    {
        this.data = data;
        btn.text = data.nameStr;
        multistate.SetState (selected ? 1 : 0);

    }
}
