/*
 * Clicking the avatar area flips the drop-down's enabled flag. Clicking profile or logout first
 * hides the drop-down and then raises onGo2Profile or onLogout, and does nothing more when no
 * listener is attached.
 */
using System;
using UnityEngine;
using ui.common;
using amazon.lib;
using application.logic;
using aux;


public class AvatarDropDown : MonoBehaviour {

    [SerializeField] private Area avatar;
    [SerializeField] private iGUI.iGUIElement dropDown;
    [SerializeField] private Area profile;
    [SerializeField] private Area logout;

    public event Action onLogout;
    public event Action onGo2Profile;

    void Awake()
    {
        avatar.clickCallback += () => dropDown.enabled = !dropDown.enabled;
        profile.clickCallback += Go2Profile;
        logout.clickCallback += ChangeUser;
    }

    private void ChangeUser()
    {
        dropDown.enabled = false;
        if (onLogout != null) onLogout();
    }

    private void Go2Profile()
    {
        dropDown.enabled = false;
        if (onGo2Profile != null) onGo2Profile();
    }
}
