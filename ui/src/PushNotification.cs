using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// General representation of a push notification received by the device.
/// </summary>
public class PushNotification {
    
    /// <summary>
    /// Retrieve the data sent by the app server with the notification.
    /// </summary>
    public IDictionary NotificationInfo {
        get;
        private set;
    }

    /// <summary>
    /// Set the data in the notification
    /// </summary>
    public void SetInfo(IDictionary info) {
        // Replaces any earlier info; passing null makes every handler in this folder ignore the
        // notification.
        this.NotificationInfo = info;
    }
}
