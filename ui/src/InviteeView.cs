/*
 * A Unity row widget for one invitee: it shows a name with an e-mail tooltip and lets the
 * controller hook the delete button's click.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using vim;

public class InviteeView : MonoBehaviour, IView5 {
    [SerializeField] private Button deleteElement;    
    [SerializeField] private ZText titleElement;
    [SerializeField] private StaticTooltip emailTootip;
 
    public void AddOnDeleteWasClickedAction(UnityAction action)
    {
        deleteElement.onClick.AddListener(action);
    }
    /// <summary>
    /// Returns false, unlike the pick-list rows, which return true.
    /// </summary>
    public bool reparentOnRecycle { get { return false; } }
    
    public void ResetEvents()
    {
        deleteElement.onClick.RemoveAllListeners();
    }

    /// <summary>
    /// Ignores the given offset, so this row is never moved by it.
    /// </summary>
    public void Repaint(float y)
    {
    }
    
    public void Refresh(string inviteeName, string tooltip)
    {
        // The GameObject name carries the invitee name, which marks the row in the scene
        // hierarchy.
        name = string.Format("invitee: {0}", inviteeName);
        emailTootip.SetText(tooltip);
        titleElement.text = inviteeName;
    }
}
