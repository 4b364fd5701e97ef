/*
 * Second row view for a file node: shows the count label only when the node has notifications, and
 * sets its color from whether any of them are new.
 */
using iGUI;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class DocumentFileItemView2 : DocumentItemView2
{
    [SerializeField]
    private GameObject notifCountObj;
    [SerializeField]
    private Text notifCountText;
    [SerializeField]
    private ColorToggle5 notifColorToggle;

    public void Refresh(DocumentFile model)
    {
        base.Refresh(model);
        var needNotifLable = model.notifications > 0;
        notifCountObj.gameObject.SetActive(needNotifLable);
        notifColorToggle.SetState(model.hasNewNotifications);
        notifCountText.text = model.notifications.ToString();
    }
}
