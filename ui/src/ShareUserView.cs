/*
 * Unity row view for one shared user. Refresh fills the name and email labels, hides the name
 * label when it is blank, and sets the rights button's caption and interactability from the
 * wrapper; Repaint places the row vertically.
 */
using UnityEngine;

using UnityEngine.UI;
using ui5;

public class ShareUserView : MonoBehaviour, IView5 
{
    [SerializeField]
    private RectTransform rect;

    public ZText username;
    public ZText email;
    public TextButton5 changeRightsBtn;
    public Button infoBtn;
    public Button removeBtn;
    
    public TeamUserWrapper data;

    public bool reparentOnRecycle
    {
        get { return false; }
    } 

    public void ResetEvents()
    {
    	changeRightsBtn.onClick.RemoveAllListeners();
    	removeBtn.onClick.RemoveAllListeners();
    	infoBtn.onClick.RemoveAllListeners();
    }

    public void Repaint(float y)
    {
        // y is a downward offset, so y = 40 puts the row's anchor at (0, -40).
        rect.anchoredPosition = new Vector2(0, -y);
    }

    public void Refresh(TeamUserWrapper pUser)
    {
        data = pUser;

        username.text = data.FullName ?? string.Empty;
        email.text = data.EMail ?? string.Empty;

        username.gameObject.SetActive(!aux.TypeHelper.IsNullOrWhiteSpace(username.text));

        changeRightsBtn.button.interactable = pUser.canEditRights;
        changeRightsBtn.text = data.rights.Name;
    }
}
