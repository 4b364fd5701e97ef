/*
 * Shows a filterable list of collaboration users and keeps it in step with network join, leave and
 * state-sync events. Each user element is parented either under the scroll view when it passes the
 * text filter, or under filteredElementsHolder where it stays out of the list. userElements tracks
 * both groups. ListOfUsersBuilder creates items through AddItem, and ArrangeItems then stacks the
 * visible ones at a fixed row height and sizes the holder. The list is rebuilt when the panel is
 * enabled while the builder is dirty, or when the web connection comes back. The empty-list
 * message follows language, team, scene and membership changes.
 */
using System;
using System.Collections.Generic;
using amazon.lib.Notifier;
using aux;
using UnityEngine;
using ui.screens;
using ui;
using iGUI;
using ui.common;
using Daltalia.Localization;
using vim;
using ralveto;


namespace collaboration
{
    [RequireComponent(typeof(iGUIElement))]
    [RequireComponent(typeof(ListOfUsersBuilder))]
    public class CollaborationListOfUsers : PanelChild
    {
        /// <summary>
        /// Resolved through aux.Singleton rather than a reference set in the scene.
        /// </summary>
        public static CollaborationListOfUsers Instance { get { return aux.Singleton<CollaborationListOfUsers>.Instance; } }
        public Element closeWindowButton;
        public iGUIScrollViewExtented scrollView;
        public Element AddAll;
        public Element onlineUserCount;

        /// <summary>
        /// Fixed heights used by ArrangeItems: every row is itemHeight tall, and toolBarHeight is
        /// added on top of the rows when sizing the holder.
        /// </summary>
        private const float toolBarHeight = 144.0f;
        private const float itemHeight = 47.0f;
        public iGUIElement scrollViewHolder;
        private iGUIElement parentHolder;
        private iGUIElement holder;

        /// <summary>
        /// Holds both visible and parked elements, so loops over it also reach users hidden by the
        /// filter.
        /// </summary>
        private List<CollaborationUserElement2> userElements = new List<CollaborationUserElement2>();
        private FilterImpl<CollaborationUserElement2> filter = new FilterImpl<CollaborationUserElement2>();
        [SerializeField]
        private SimpleFilterViewImpl objectsFilterView;
        public Component filteredElementsHolder;

        private ListOfUsersBuilder listBuilder;

        public override bool Visible
        {
            get { return holder.enabled; }
            // Returns early when nothing changes, so setEnabled is only called on an actual
            // change.
            set
            {
                if (Visible == value)
                    return;

                holder.setEnabled(value);
            }
        }
        /// <summary>
        /// Moves every element to the scroll view or to the parked holder according to the current
        /// filter, then lays the list out again.
        /// </summary>
        void OnFilterChanged()
        {
            foreach (var elem in userElements)
            {
                var trans = elem.transform;
                Transform newParent;

                if (filter.PassFilter(elem))
                {
                    var target = scrollView.transform;
                    elem.transform.parent = target;
                    newParent = target;
                }
                else
                {
                    newParent = filteredElementsHolder.transform;
                }

                trans.parent = newParent;

            }

            scrollView.refreshRect();
            ArrangeItems();
        }

        void Start()
        {
            // Runs after Awake, where the rest of the event wiring is done.
            Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += UpdateEmptyMessage;
        }

        protected override void Awake()
        {
            base.Awake();

            holder = GetComponent<iGUIElement>();
            listBuilder = GetComponent<ListOfUsersBuilder>();

            // The parent container's height caps the holder's height in ArrangeItems, so the
            // parent must have an iGUIContainer.
            parentHolder = transform.parent.GetComponent<iGUIContainer>();

            if (AddAll != null)
            {
                AddAll.clickCallback += OnAddAll;
            }

            // Rebuilds only when the builder reports itself dirty. ClearList runs first so old
            // elements are not kept alongside the new ones. The build runs as a coroutine that is
            // given AddItem and ArrangeItems as callbacks.
            holder.enableCallback += (element) =>
            {
                if (!listBuilder.Dirty)
                    return;

                ClearList();
                StartCoroutine(listBuilder.BuildList(AddItem, ArrangeItems));
            };
            
            Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += AddUser;
            Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += RemoveUser;
            Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += UserStateChanged;

            Marker.api.OnTeamChanged += UpdateEmptyMessage;

            amazon.lib.Web.OnConnectionChanged += OnWebConnectionChanged;
            // Only the room-lost subscription is guarded by this null check.
            if (Singleton<NetworkControl>.Instance.Client != null)
            {
                Singleton<NetworkControl>.Instance.Client.OnRoomReadyLost += OnRoomReadyLost;
            }
            Singleton<SceneLoader>.Instance.SceneLoaded += OnSceneLoaded;

            // Without a filter view no request is connected to the filter, and OnFilterChanged is
            // never subscribed.
            if (objectsFilterView != null)
            {
                filter.ConnectRequest(new WatchersFilterRequest(objectsFilterView));
                filter.OnFilterChanged += OnFilterChanged;
            }

            if (closeWindowButton != null)
                closeWindowButton.clickCallback += OnClose;
        }

        /// <summary>
        /// Losing the room is handled like losing the web connection: the list is cleared and not
        /// rebuilt.
        /// </summary>
        void OnRoomReadyLost()
        {
            OnWebConnectionChanged(false);
        }

        void OnWebConnectionChanged(bool state)
        {
            ClearList();

            // The list is always cleared, but it is only rebuilt when the connection is up.
            if ( state )
                StartCoroutine(listBuilder.BuildList(AddItem, ArrangeItems));

        }

        public override void Minimize()
        {
        }

        public override void Open()
        { }

        void OnClose()
        {
            // Empties the search text on close so the next opening starts unfiltered.
            if (objectsFilterView != null)
                objectsFilterView.TextField.Value = string.Empty;
            FireClosed();
        }

        /// <summary>
        /// Sends a join request to every tracked element, including those hidden by the filter.
        /// </summary>
        void OnAddAll()
        {
            foreach (var element in userElements)
            {
                element.SendRequestToJoin();
            }
        }

        /// <summary>
        /// Ignores users whose id is already listed. When the builder declines to add the user,
        /// layout and message are left untouched.
        /// </summary>
        private void AddUser(NetworkUser user)
        {
            UnityEngine.Debug.Log(String.Format("User {0} State {1}", user.FirstName, user.CameraShare_State));

            var found = FindItem(user.UserId);
            if (found != null) // User is already in list
                return;

            if (!listBuilder.AddUser(user, AddItem))
                return;

            ArrangeItems();
            UpdateEmptyMessage();
        }

        private void RemoveUser(NetworkUser user)
        {
            if (user == null)
                return;

            var item = FindItem(user.UserId);
            if (item == null)
            {
                userElements.Remove(item);
                return;
            }

            RemoveItem(item);
            UpdateEmptyMessage();
        }

        /// <summary>
        /// Re-runs the filter after a state sync. An element that moves into the scroll view raises
        /// a user-online notification. Elements that were already visible, or that move to the
        /// parked holder, raise none.
        /// </summary>
        private void UserStateChanged()
        {
            foreach (var userItem in userElements)
            {
                bool visibleState = filter.PassFilter(userItem);
                if (visibleState)
                {
                    if (userItem.transform.parent != scrollView.transform)
                    {
                        userItem.transform.parent = scrollView.transform;
                        var notification = Singleton<NotificationBuilder>.Instance.BuildUserOnlineNotification(userItem.person);
                        Singleton<notifications.NotificationViewer>.Instance.AddNotification(notification);
                    }
                }
                else
                {
                    if (userItem.transform.parent != filteredElementsHolder.transform)
                    {
                        userItem.transform.parent = filteredElementsHolder.transform;
                    }
                }
            }

            ArrangeItems();
            UpdateEmptyMessage();
        }

        /// <summary>
        /// Ignored when the item is null or there is no scroll view. The row is stretched to the
        /// scroll view's width, and the filter decides where it is parented.
        /// </summary>
        private void AddItem(CollaborationUserElement2 item)
        {
            if (item == null || scrollView == null)
                return;

            float width = scrollView.rect.width;
            item.Holder.setWidth(width);

            item.transform.parent = filter.PassFilter(item) ? scrollView.transform : filteredElementsHolder.transform;
            userElements.Add(item);
        }

        private void RemoveItem(CollaborationUserElement2 item)
        {
            if (item == null || scrollView == null)
                return;

            scrollView.removeElement(item.Holder);
            userElements.Remove(item);

            // Only elements parked outside the scroll view, because they fail the filter, are
            // destroyed here.
            if (!filter.PassFilter(item))
            {
                DestroyImmediate(item.gameObject);
            }

            ArrangeItems();
        }

        /// <summary>
        /// Refreshes the empty message, removes everything from the scroll view, destroys the
        /// elements returned by filter.ExcludeFilter, and empties the tracking list.
        /// </summary>
        private void ClearList()
        {
            UpdateEmptyMessage();

            // With an empty scroll view, only the parked elements are left to clear.
            if (scrollView == null)
                return;

            if (scrollView.itemCount > 0)
                scrollView.removeAll();

            var items = filter.ExcludeFilter(userElements);
            foreach (var item in items)
            {
                DestroyImmediate(item.gameObject);
            }
            userElements.Clear();
        }

        /// <summary>
        /// Matches ids case-insensitively under the invariant culture. A null or empty id returns
        /// null, and entries without the component are skipped.
        /// </summary>
        public CollaborationUserElement2 FindItem(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            foreach (var userItem in userElements)
            {
                var userElement = userItem.GetComponent<CollaborationUserElement2>();
                if (userElement == null)
                    continue;

                if (userElement.id.Equals(id, StringComparison.InvariantCultureIgnoreCase))
                    return userElement;
            }
            return null;
        }

        /// <summary>
        /// Stacks the visible rows and sizes the holder. For example, 3 items are placed at y 0, 47
        /// and 94, giving a height of 141 and an areaHeight of 140. The holder becomes min(141 +
        /// 144, parent height). When areaHeight is larger than the visible height, the view scrolls
        /// to the bottom: with a visible height of 100, scroll y is 40. With no items it only
        /// updates the count and leaves the holder's height unchanged.
        /// </summary>
        private void ArrangeItems()
        {
            scrollView.refreshRect();

            UpdateUserCount(scrollView.items.Length);

            if (scrollView.itemCount == 0)
                return;

            var visibleRect = scrollView.getAbsoluteRectNonScaled();

            float height = 0.0f;
            foreach (var item in scrollView.items)
            {
                item.setY(height);
                height += itemHeight;
            }
            
            var itemsLength = scrollView.items.Length > 0 ? scrollView.items.Length : 1;

            float newScrollViewHeight = itemHeight * itemsLength;
            
                     
            float parentHeight = parentHolder.getAbsoluteRectNonScaled().height;
            
            float newHolderHeight = Mathf.Min(newScrollViewHeight + toolBarHeight, parentHeight);
            scrollView.areaHeight = height > 0.0f ? height - 1.0f : 0.0f;
            scrollView.scrollPosition.y = scrollView.areaHeight > visibleRect.height ? scrollView.areaHeight - visibleRect.height : 0.0f;

            scrollViewHolder.setHeight(newHolderHeight);
        }

        private void UpdateUserCount(int userCount)
        {
            // The count shown is the number of items in the scroll view, so users hidden by the
            // filter are not counted.
            if(onlineUserCount != null)
            {
                onlineUserCount.label.text = string.Format(UserText.OnlineUserCount, userCount);
            }
        }
        
        private void SetEmptyMessage(string message)
        {
            if (scrollView != null)
                scrollView.NoElementsMessage = message;
        }

        /// <summary>
        /// Chooses the message in order. Users in the room give the no-matches text. A client that
        /// is not ready gives the no-connection text. An unknown team gives no-matches. A team of
        /// more than one gives everyone-offline, otherwise nobody-invited.
        /// </summary>
        private void UpdateEmptyMessage()
        {
            var userCount = Singleton<NumberOfUsersInCameraShareRoom>.Instance.UserCount;
            if (userCount > 0)
            {   
                SetEmptyMessage(UserText.noMatchesMessage);
                return;
            }

            if (!Singleton<NetworkControl>.Instance.Client.IsReady)
            {   
                SetEmptyMessage(UserText.noConnectionToServiceMessage);
                return;
            }

            List<ralveto.Project.TeamUser> team;
            Marker.api.GetTeam(out team);
            if (team == null)
            {
                SetEmptyMessage(UserText.noMatchesMessage);
                return;
            }
            
            SetEmptyMessage(team.Count > 1 ? UserText.everyoneOfflineMessage : UserText.nobodyInvitedMessage);
        }

        void OnSceneLoaded(string newSceneName)
        {
            UpdateEmptyMessage();
        }
    }
}
