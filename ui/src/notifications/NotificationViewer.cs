/*
 * Keeps the list of visible notifications, counts down each one's fade timer every frame and
 * removes the expired ones. Adding a notification parents it under this container, gives it a
 * rising order number, hooks its close callback and grows the tracked height. Removing it shrinks
 * the height. Every height change is pushed to NotificationHolder, which animates the stack into
 * place. Duplicate notifications are discarded instead of shown.
 */
using UnityEngine;
using iGUI;
using System.Collections.Generic;
using System.Linq;
using aux;

namespace notifications {
    [RequireComponent(typeof(iGUIContainer))]
	public class NotificationViewer : MonoBehaviour
	{
        public NotificationHolder holder;
        public iGUIContainer garbage;
        public float fadeTimeout = 20f;
        public float maxHeight = 200;

        iGUIContainer notificationHolder;

        float height = 0f;
        List<NotificationModel> notifications;

		int notificationCounter;

		void Awake(){
            notificationHolder = GetComponent<iGUIContainer>();
            this.notifications = new List<NotificationModel>();
            this.height = 0f;
        }		

		/// <summary>
		/// Debug builds can add a test notification with AltGr+N, but only when no input field has
		/// focus.
		/// </summary>
		void Update(){
            SendTestNotification();
            CheckToRemove();
		}

		void CheckToRemove(){
			if (this.notifications == null)
				return;
			if (this.notifications.Count == 0)
				return;

			float delta = Time.deltaTime;

			// Expired models are collected first, because removing them inside the foreach would
			// modify the list during enumeration.
			List<NotificationModel> toRemove = new List<NotificationModel> ();

			foreach (NotificationModel notification in this.notifications) {
				notification.FadeTimer -= delta;
				if (notification.FadeTimer <= 0f) {
					toRemove.Add (notification);
				}
			}

			toRemove.ForEach (RemoveNotification);
		}

		void SendTestNotification(){
            if ((!Debug.isDebugBuild) || UnityHelpers.AreAnyInputFieldFocused || !Input.GetKey (KeyCode.AltGr) || !Input.GetKeyDown (KeyCode.N)) {
                return;
            }
			NotificationModel newViewPoint = Singleton<NotificationBuilder>.Instance.BuildNewViewPointNotification ("Test notification " + notificationCounter);
			AddNotification (newViewPoint);
		}

		public void AddNotification (NotificationModel notification)
		{
			// A model equal to one already shown is moved under the garbage container and removed
			// from it, so the new copy is discarded.
			if (this.notifications.Contains (notification)) {
                notification.SetParent(garbage.transform);
                garbage.removeElement (notification.contentHolder);
                return;
			}

			notificationCounter++;

            // Only one notification is removed to make room. Example: with maxHeight 200, height
            // 180 and a new 40-high item, the one with the least time left is removed.
            // ResizeHolder then clamps the total.
            if (!CanAddNotification(notification)) {
                var minNotification = this.notifications.Min();
                RemoveNotification(minNotification);
            }

            // Closing the notification through a click routes to RemoveNotification, which ignores
            // models already gone.
            notification.OnClose += RemoveNotification;
        
            notification.FadeTimer = fadeTimeout;
		
			notification.SetParent (this.notificationHolder.transform);
		
			// The running counter makes each newer notification's order higher than all earlier
			// ones.
			notification.SetOrder(notificationCounter);

			this.notifications.Add (notification);

            ResizeHolder(notification.contentHolder.rect.height);
		}

		public void RemoveNotification (NotificationModel notification)
		{	
            if (!this.notifications.Contains (notification)) {
				return;
			}
			this.notifications.Remove (notification);
			notificationHolder.removeElement (notification.contentHolder);
            // Negative values shrink the tracked height. The clamp in ResizeHolder keeps it from
            // going below zero.
            ResizeHolder(-notification.contentHolder.rect.height);
		}

		public int ItemCount {
			get {
				return this.notifications.Count;
			}
		}

        private bool CanAddNotification(NotificationModel notification){
            float elemHeight = notification.contentHolder.rect.height;
            if (height + elemHeight > maxHeight) {
                return false;
            }

            return true;
        }
        
        private void ResizeHolder(float valueForResize){
            // The height stays between 0 and maxHeight. A value outside that range is clamped, and
            // the clamped value is what the holder animates to.
            height = Mathf.Clamp(height + valueForResize, 0, maxHeight);
            if(holder != null){
                holder.Height = height;
            }
        }		
	}
}
