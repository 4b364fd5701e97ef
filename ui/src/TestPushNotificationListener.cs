/*
 * Raises a synthetic push notification through the inherited OnNotificationReceived event, holding
 * only a NotificationID and an alert text.
 */
using UnityEngine;
using System.Collections.Generic;

public class TestPushNotificationListener : PushNotificationListener {

	public void CreateMarkerChangedNotification(string projectID, string markerID) {
		PushNotification notification = new PushNotification ();

		Dictionary<string, string> dt = new Dictionary<string, string> ();
		// "0" converts to 0, so SelectMarkerNotificationHandler, which accepts only 1, rejects it.
		dt ["NotificationID"] = 0.ToString ();
		dt ["alert"] = "Marker changed by Test";

		notification.SetInfo (dt);

		this.OnNotificationReceived (notification);
	}

}
