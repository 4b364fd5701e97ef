/*
 * Shows the marker Id and an unread-comment badge when exactly one marker is given, and a
 * "multiple" label otherwise.
 */
using UnityEngine;
using iGUI;
using ui.common;
using vim;
using aux;
using System.Collections.Generic;

public class MarkerInfoId : MonoBehaviour {

	[SerializeField]
	private iGUILabel idLabel;

	[SerializeField]
	private iGUILabel multipleLabel;

	[SerializeField]
	private iGUIElement notificationContainer;

	[SerializeField]
	private iGUILabel labelNotificationsNum;

	public void Refresh(List<MarkerComponent> markers)
	{
		// An empty list also counts as not single, so the Id label and the badge are hidden.
		var singleView = markers.Count == 1;

		idLabel.setEnabled(singleView);

		multipleLabel.setEnabled(!singleView);

		if (singleView) {

			var m = markers[0].data;
			idLabel.label.text = m.Id.ToString();

			bool showNotification = TypeHelper.ShowNotification(m);

			labelNotificationsNum.label.text = m.UnreadComments.ToString();
			// The badge is base blue only when notifications show and the marker is unread, and
			// green otherwise. It is visible only when notifications show and the unread comment
			// count is nonzero.
			notificationContainer.backgroundColor = (!(showNotification && m.Unread) ? ColorsDef.notificationGreen : ColorsDef.base_blue);
			notificationContainer.setEnabled(showNotification && m.UnreadComments != 0);
		} else {
			notificationContainer.setEnabled(false);
		}
	}
}
