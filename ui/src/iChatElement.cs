/*
 * Chat entry contract: container and GameObject, date with show and hide, element type, background
 * color, height-change and click events, refreshing from a comment, and listing its comments.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public interface iChatElement : IGotBackground
{
    iGUI.iGUIElement mContainer { get; }
    GameObject gObject { get; }

    System.DateTime Date { get; }

    GUIMarkerChat.eChatElement eType { get; }
    Color GetBackground { get; }

    event Action heightChanged;
    event Action OnClick;

    void RefreshCommonData(vim.Marker.Comment comment);

    bool IsDateVisible();
    void ShowDate(System.DateTime date);
    void HideDate();

    List<vim.Marker.Comment> GetComments();
}
