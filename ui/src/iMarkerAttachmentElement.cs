using iGUI;
using UnityEngine;

/// <summary>
/// One attachment (picture or PDF) shown in an issue's chat.
/// </summary>
public interface iMarkerAttachmentElement : IGotBackground
{
	iGUIElement mContainer { get; }

	vim.Marker.Comment commentData { get; }

	GameObject gObject { get; }

	void RefreshStatus();
}
