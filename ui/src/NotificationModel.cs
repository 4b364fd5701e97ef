/*
 * Wraps a notification component together with the container that displays it, a fade countdown
 * and a close callback. Models compare by FadeTimer, so the one closest to expiring is the
 * smallest. Two models are equal when their sources are equal.
 */
using UnityEngine;
using iGUI;
using System;

public class NotificationModel: IComparable<NotificationModel>, IEquatable<NotificationModel>{
    
    public iGUIContainer contentHolder;
    public BaseNotification Source { get; private set; }
    /// <summary>
    /// Starts as a no-op, so Close can run before any handler is attached.
    /// </summary>
    public System.Action<NotificationModel> OnClose = delegate {};    
    
    public NotificationModel() {}

    public NotificationModel(BaseNotification source) {
        Init(source); 
    }

    public void SetParent(Transform newParent) {
        contentHolder.transform.parent = newParent;
    }
    
    public void SetOrder(int order) {
        contentHolder.order = order;
    }

    public Rect Rect {
        get {
            return contentHolder.rect;
        }
    }

    public float FadeTimer { get; set; }

    public void Close() {
        // Close only raises OnClose; the subscribed handler does the actual removal.
        OnClose(this);
    }
    
    public void Init(BaseNotification source) {

        // Init with null leaves both Source and contentHolder unset.
        if(source == null) return;
        
        Source = source;        
        contentHolder = source.GetComponent<iGUIContainer>();
        contentHolder.setWidth(1);
    }
        
    /// <summary>
    /// Example: timers of 3 and 12 seconds make the 3-second model smaller, which is the one Min()
    /// returns.
    /// </summary>
    int IComparable<NotificationModel>.CompareTo (NotificationModel other){
        if (other.FadeTimer > FadeTimer) {
            return -1;
        } else if (other.FadeTimer == FadeTimer) {
            return 0;
        } else {
            return 1;
        }

    }
    public bool Equals (NotificationModel obj)
    {
        if (obj == null || this.GetType () != obj.GetType ())
            return false;
        // This calls BaseNotification.Equals, so List.Contains treats models with the same
        // notification type and Value as the same.
        return Source.Equals (obj.Source);
    }
}
