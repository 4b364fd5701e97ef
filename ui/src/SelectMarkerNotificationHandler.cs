/*
 * Accepts a push notification when its "NotificationID" converts to 1. It then turns the
 * notification's ProjectID and MarkerID into a two-step routing slip, open the project and then
 * the marker, and passes it to ActivityHost to run.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SelectMarkerNotificationHandler : PushNotificationHandler {
    const int notificationID = 1;
    
    public override bool AcceptNotification(PushNotification notification) {
        Debug.Log(" AcceptNotification");
        if (notification == null || notification.NotificationInfo == null) return false;
        
        IDictionary info = notification.NotificationInfo;
        
        if (info.Contains("NotificationID")) {
            object id = info["NotificationID"];
            // A boxed int or a numeric string such as "1" both convert. A null value becomes 0 and
            // is rejected. A non-numeric string throws FormatException.
            int notifID = System.Convert.ToInt32(id);
            
            if (notifID == notificationID) {
                return true;
            }
        }
        return false;
    }
    
    public override void HandleNotification(PushNotification notification) {
        Debug.Log(" HandleNotification");
        if (notification == null || notification.NotificationInfo == null) return;
        
        IDictionary info = notification.NotificationInfo;
        
        // If either key is missing, or its value converts to an empty string, handling ends
        // silently.
        if(!info.Contains("MarkerID")) return;
        object id = info["MarkerID"];
        
        if(!info.Contains ("ProjectID")) return;
        object idProject = info ["ProjectID"];
        
        string projectID = System.Convert.ToString(idProject);
        string markerID = System.Convert.ToString(id);
        
        if (string.IsNullOrEmpty(projectID) || string.IsNullOrEmpty(markerID)) {
            return;
        }

        // The work items run in this order, project before marker, and use the lowercase argument
        // keys "projectid" and "markerid".
        LightWeightSaga.RoutingSlip saga = new LightWeightSaga.RoutingSlip(new LightWeightSaga.WorkItem[] { 
            new LightWeightSaga.WorkItem(new LightWeightSaga.WorkItemArguments() { { "projectid", projectID } }, new LightWeightSaga.OpenProjectActivity()), 
            new LightWeightSaga.WorkItem(new LightWeightSaga.WorkItemArguments() { { "markerid", markerID } }, new LightWeightSaga.OpenMarkerActivity()) });
        

        aux.Singleton<ActivityHost>.Instance.AddRoutingSlip(saga);

    }
}
