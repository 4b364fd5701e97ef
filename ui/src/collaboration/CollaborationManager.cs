/*
 * Reacts to camera-share network events: join requests from a master, control-swap requests, users
 * leaving, and the local user's share state. A join request is confirmed through a message box. If
 * the progress screen is current, the question waits until its animation finishes. Accepting loads
 * the scene if needed, resets layer transparency and joins the master. Declining, or a screen
 * change that is not allowed, sends a cancel. Only one request is pending at a time, and a newer
 * one cancels the previous one. State changes switch the bottom panel between the admin and user
 * panels and move a slave to the observer screen.
 */
using UnityEngine;
using amazon.lib.Notifier;
using ui.screens;
using aux;
using application.logic;
using vim;

namespace collaboration
{

    public class CollaborationManager : MonoBehaviour
    {
        /// <summary>
        /// Master of the pending join request. It is cleared in the confirmation callback once the
        /// user answers.
        /// </summary>
        private NetworkUser lastJoinRequestMaster = null;
        /// <summary>
        /// Set when a request arrives during the progress screen, and consumed by
        /// ProgressAnimationFinished.
        /// </summary>
        private bool askConfirmation = false;

        /// <summary>
        /// True when the local user's share state is Master.
        /// </summary>
        public static bool LocalUserIsAdmin
        {
            get { return Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master; }
        }

        /// <summary>
        /// Every subscription is made here and none is removed in this class.
        /// </summary>
        private void Start()
        {
            Singleton<NetworkControl>.Instance.Client.CameraShare_RequestJoin += ProcessRequestToJoin;
            Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += ProcessLocalUserChangingState;
            Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += UpdateAccessibility;
            Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += UpdateAccessibility;
            Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += UserQuitTheSession;
            Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap += SwapRequest;
            // The toolbar is marked accessible for every state except Slave.
            Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State +=
                (state) => UpdateMainToolbarAccessibility(state != NetworkUser.CameraShareState.Slave);
            Singleton<ProgressScreenController>.Instance.AnimationFinished += ProgressAnimationFinished;
        }

        /// <summary>
        /// isRelation holds when the requester is the local user's master, the local user is the
        /// requester's master, or both share the same non-null master. The admin panel's control
        /// status is set only when the swap flag is also on, but a notification is added for every
        /// call with a non-null user.
        /// </summary>
        private void SwapRequest(NetworkUser user)
        {
            if (user == null)
                return;
            var localUser = Singleton<NetworkControl>.Instance.Client.LocalUser;
            var localMaster = localUser.CameraShare_Master;
            var remoteMaster = user.CameraShare_Master;
            var isRelation = localMaster == user || localUser == remoteMaster || (remoteMaster != null && remoteMaster == localMaster);
            if (user.CameraShare_SwapRequest)
            {
                if (isRelation)
                    Singleton<iGUICollaborationAdminPanelWindow>.Instance.SetRequestControlStatus(true);
            }
            var notification = Singleton<NotificationBuilder>.Instance.BuildRequestControlNotification(user);
            Singleton<notifications.NotificationViewer>.Instance.AddNotification(notification);
        }

        private void ProcessRequestToJoin(NetworkUser master)
        {
            if (master == null)
                return;

            // Cancels the previous pending request before the new one replaces it.
            if (lastJoinRequestMaster != null)
            {
                Singleton<NetworkControl>.Instance.Client.OpCameraShare_Answer_Join_Cancel(lastJoinRequestMaster);
            }
            lastJoinRequestMaster = master;

            DebugConsole.Log("Recieve request to join from: {0} {1}", master.FirstName, master.LastName);
            
            // During the progress screen only the flag is set, and the stored master is asked
            // about later.
            if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.PROGRESS_SCREEN)
            {
                askConfirmation = true;
            }
            else
            {
                AskConfirmationToJoin(master);
            }
        }

        /// <summary>
        /// hasErrors is not used. The flag is cleared after asking, so the question is shown once.
        /// </summary>
        private void ProgressAnimationFinished(bool hasErrors)
        {
            if(askConfirmation)
            {
                AskConfirmationToJoin(lastJoinRequestMaster);
                askConfirmation = false;
            }
        }

        private void AskConfirmationToJoin(NetworkUser master)
        {
            // In forced VR, asks VRGUI to show its GUI if it is hidden, so the confirmation can be
            // seen.
            if(VRManager.VRForced)
            {
                Singleton<VRGUI>.Instance.ShowGuiIfItsHidden(false);
            }
            
            Singleton<MessageBoxWindow>.Instance.ShowConfirmation(string.Format(UserText.CollaborationRequestTojoin, master.FirstName, master.LastName),
                (ok) =>
                {
                    if (ok)
                    {
                        // Checks whether moving to the observer screen is allowed before loading
                        // anything. If it is not, the request is cancelled.
                        bool changeWasValid = Singleton<FeaturesController>.Instance.IsChangeValid(ScreensEnum.OBSERVER_SCREEN);
                        if (changeWasValid)
                        {
                            System.Action<bool> onSceneLoaded = (isLoaded) =>
                            {
                                if (isLoaded)
                                {
                                    // Runs only after the scene has loaded: transparency is reset
                                    // and stored before joining the master.
                                    Singleton<LayersTable>.Instance.ResetTransparency();
                                    Singleton<LayersTable>.Instance.StoreTransparency();

                                    Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);
                                }
                            };
                            SceneScreen.LoadTheSceneIfNotLoaded(onSceneLoaded);
                        }
                        else
                        {
                            Singleton<NetworkControl>.Instance.Client.OpCameraShare_Answer_Join_Cancel(master);
                        }
                        
                    }
                    else
                    {
                        Singleton<NetworkControl>.Instance.Client.OpCameraShare_Answer_Join_Cancel(master);
                    }
                    // Runs inside the callback, so the pending request is cleared only once the
                    // user has answered, whatever the answer.
                    lastJoinRequestMaster = null;
                });
        }

        /// <summary>
        /// Skips users whose players are all editors, and users not shown in the list. If the user
        /// who left is the local user's master while the observer screen is active, the screen
        /// state is reverted.
        /// </summary>
        private void UserQuitTheSession(NetworkUser user)
        {
            if (IsEditorUser(user))
                return;

            var item = Singleton<CollaborationListOfUsers>.Instance.FindItem(user.UserId);
            if (item == null)
                return;

            var notification = Singleton<NotificationBuilder>.Instance.BuildUserQuitSessionNotification(user);
            Singleton<notifications.NotificationViewer>.Instance.AddNotification(notification);
            if (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Master == user
                && Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.OBSERVER_SCREEN)
            {
                Singleton<FeaturesController>.Instance.RevertState();
            }
        }

        /// <summary>
        /// The admin panel is shown for Master, and the panel is cleared otherwise. A Slave with a
        /// known master gets the user panel and the observer screen. A Slave without a master is
        /// left with no panel.
        /// </summary>
        private void ProcessLocalUserChangingState(NetworkUser.CameraShareState state)
        {
            Singleton<BottomPanel>.Instance.Child = (state == NetworkUser.CameraShareState.Master) ?
                Singleton<iGUICollaborationAdminPanelWindow>.Instance : null;
            if (state == NetworkUser.CameraShareState.Slave)
            {
                if (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Master == null)
                    return;

                Singleton<BottomPanel>.Instance.Child = Singleton<iGUICollaborationUserPanelWindow>.Instance;
                Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.OBSERVER_SCREEN;
            }
        }

        /// <summary>
        /// Only joins or leaves by the local user hide both collaboration panels.
        /// </summary>
        private void UpdateAccessibility(NetworkUser user)
        {
            if (!user.IsLocal)
                return;

            Singleton<iGUICollaborationAdminPanelWindow>.Instance.Visible = false;
            Singleton<iGUICollaborationUserPanelWindow>.Instance.Visible = false;
        }

        private void UpdateMainToolbarAccessibility(bool accessible)
        {
        }

        private bool ResetUI()
        {
            if (!Singleton<FeaturesController>.Instance.ChangeCurrentState(ScreensEnum.OBSERVER_SCREEN))
                return false;
            Singleton<BottomPanel>.Instance.Child = Singleton<iGUICollaborationUserPanelWindow>.Instance;
            return true;
        }

        /// <summary>
        /// True only when the user has at least one editor player and no other players. For
        /// example, {editor, editor} gives true, {editor, viewer} gives false, and an empty
        /// collection gives false.
        /// </summary>
        public bool IsEditorUser(NetworkUser user)
        {
            var hasEditorRef = false; 
            var hasNotEditorRef = false; 
            foreach(var evvirelPlayerPair in user.evvirelPlayers) 
            {
                var evvirelPlayer = evvirelPlayerPair.Value; 
                if(evvirelPlayer.IsEditor)
                    hasEditorRef = true;
                else
                    hasNotEditorRef = true;
            }

            if(hasEditorRef)
            {
                if(hasNotEditorRef)
                    return false; 
                else
                    return true;
            }

            return false;
        }
    }
}
