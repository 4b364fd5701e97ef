/*
 * Contract for the part that coordinates the issue tracker: subscribing to it, handling pasted
 * chat textures and selected marker or markup changes, switching issue modes, creating issues,
 * editing markup, closing, and moving between fullscreen and normal views with or without the
 * tracker.
 */
using UnityEngine;
using vim;

public interface ITHandler
{
    void SubscribeForIssueTracker();
    void UnsubscribeFromIssueTracker();
    void HandleTexturePastedInChat(ChatMessageController.PasteTextureData data);
    void HandleSelectedMarkerChanged(MarkerElement2 mrk2);
    void HandleSelectedMarkupChanged();

    bool IsFullscreen { get; }
    void HandleIssueModeClicked(ToggleIssueModes.Mode mode);
    void CloseIssueTracker();
    void HandleOnCreateNewIssue();
    void HandleOnEditMarkup();
    void ShowFullScreenView(bool withIssueTracker);
    void ShowNormalView(bool withIssueTracker);
}
