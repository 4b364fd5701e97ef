/*
 * Lazily builds a per-project singleton when a project is loaded. It caches the owner and team
 * members, owns a LicenseManager, and starts loading users and rights when created. Invite,
 * RemoveInvitee and Change send team requests; on success their callbacks complete the returned
 * AsyncProcessRight, reload the team and broadcast TeamUpdated through the network client. When
 * the project unloads or changes to another reference, the static instance is cleared and the
 * handlers are removed, so callbacks of the old object see that it is no longer current and
 * return. AsyncProcessRight is a plain result holder that counts as complete once setResult is
 * called.
 */
using System;
using System.Collections.Generic;

using ralveto;
using amazon.lib;
using amazon.lib.Notifier;

using threading;
using Notifier.protocol;

namespace project.settings
{
    public class ProjectRights : IProjectRights
    {
        /*
         * singleton
         */
        private static ProjectRights instance;
        /// <summary>
        /// Null when no project is loaded.
        /// </summary>
        public static ILicenseManager LicenseManagerInstance { get { return Instance == null ? null : Instance.LicenseManager; } }
        /// <summary>
        /// Never null: returns a new empty list when the instance, manager or list is missing, and
        /// otherwise the manager's own list, not a copy.
        /// </summary>
        public static List<IRightLevelDescriptor> RightsS { get { return ((Instance == null) || (Instance.LicenseManager == null) || (Instance.LicenseManager.Rights == null)) ? new List<IRightLevelDescriptor>() : Instance.LicenseManager.Rights; } }
        /// <summary>
        /// Unlike Instance, this never creates the singleton.
        /// </summary>
        public static bool IsActive { get { return instance != null; } }
        public static ProjectRights Instance 
        { 
            get 
            { 
                // Creation needs a loaded project; without one Instance returns null.
                if ((instance == null) && (LoadedProject.Instance != null))
                    instance = new ProjectRights();
                return instance; 
            } 
        }

        /// <summary>
        /// False after the project unloads or changes, which is how stale callbacks are ignored.
        /// </summary>
        public bool IsCurrentInstance { get { return this == instance; } }

        /// <summary>
        /// Reference and license_id are captured once here. The LicenseManager is built before the
        /// first requests, because the users callback passes the list on to it.
        /// </summary>
        ProjectRights()
        {
            LoadedProject.OnProjectWillUnloaded += onProjectWillUnloaded;
            LoadedProject.OnProjectWasChanged += onProjectWasChanged;
            prjectReference = LoadedProject.Instance.GetProjectReference();
            license_id = LoadedProject.Instance.Params.license_id;

            LicenseManager = new LicenseManager(this);

            updateUsersAndRights();
        }

        public ralveto.ProjectReference prjectReference { get; private set; }
        /// <summary>
        /// 0 means no license, in which case LicenseManager sends no right-level requests.
        /// </summary>
        public int license_id { get; private set; }
        public ILicenseManager LicenseManager { get; private set; }
        /// <summary>
        /// The owner is kept apart: Team and TeamMap hold only non-owner users marked
        /// InProjectTeam.
        /// </summary>
        public Project.TeamUser Owner { get; private set; }
        public List<Project.TeamUser> Team { get; private set; }
        /// <summary>
        /// Called once for each already known user whose incoming data differs from the cached
        /// data.
        /// </summary>
        public Action<Project.TeamUser> OnTeamUserChanged { get; set; }
        public Dictionary<string, Project.TeamUser> TeamMap { get; private set; }


        /*
         * IChangeable - empty for now
         */
        public bool IsChanged { get { return false; } }
        public event Action OnWasChanged;
        void onWasChanged() { if (OnWasChanged != null) OnWasChanged(); }

        public IAsyncProcess ApplyChanges()
        {
            return new AsyncProcessRight().setResult(new ResultInfo(Result.Failed));
        }

        public void Revert()
        {

        }

        /// <summary>
        /// Returns null before the first team load and for unknown addresses; the owner is not in
        /// TeamMap, so Find returns null for the owner's address.
        /// </summary>
        public Project.TeamUser Find(string email)
        {
            if (TeamMap == null)
                return null;

            Project.TeamUser user = null;
            if (TeamMap.TryGetValue(email, out user))
                return user;

            return null;
        }

        public IAsyncProcess Invite(IList<string> invitees, IRightLevelDescriptor level)
        {
            if (!this.IsCurrentInstance)
                return new AsyncProcessRight().setResult(new ResultInfo(Result.Failed));

            Dictionary<string, string> kw = new Dictionary<string, string>()
                {   
                    { "users_per_request", invitees.Count.ToString() },
                    { "initiator", Statistics.ShareDialogShowingTypeStr.type_emails.ToString() }
                };

            // The statistic is recorded before the request, whether or not it later succeeds.
            Statistics.AddStat(vim.StatActionType.Projectmemberinvited, kw);

            var process = new AsyncProcessRight();
            var inst = this;
            amazon.lib.RevisionControl.Request_ProjectTeamRoleInvite(this.prjectReference, invitees, level.Id, (res, result) =>
            {
                // Comparing the captured inst with the static field matches IsCurrentInstance; a
                // stale callback leaves the process incomplete.
                if (inst != ProjectRights.instance)
                    return;

                // The result is set before the team reload, so callers see completion before Team
                // changes.
                process.setResult(res, result);
                if (res.IsOk)
                {
                    requestUpdateUsers();
                    var client = NetworkBaseClient.Instance;
                    if ((client != null) && client.IsReady)
                        client.OpProject_Operation(new ProjectOperation() { code = ProjectOperation.Code.TeamUpdated });
                    vim.Marker.api.TeamUpdate();
                }
            });

            return process;
        }

        public IAsyncProcess RemoveInvitee(Project.TeamUser user)
        {
            if (!this.IsCurrentInstance)
                return new AsyncProcessRight().setResult(new ResultInfo(Result.Failed));

            var process = new AsyncProcessRight();
            var inst = this;
            // On success TeamUpdated is broadcast, and every remote player in the current room
            // whose EMail matches case-insensitively is sent ForceClose; the local player is
            // skipped.
            amazon.lib.RevisionControl.Request_ProjectTeamRoleDelete(this.prjectReference, user.MemberId.ToString(), res =>
            {
                if (inst != ProjectRights.instance)
                    return;

                process.setResult(res);
                if (res.IsOk)
                {
                    var client = NetworkBaseClient.Instance;
                    if ((client != null) && client.IsReady)
                    {
                        client.OpProject_Operation(new ProjectOperation() { code = ProjectOperation.Code.TeamUpdated });

                        var rvRoom = client.CurrentEvvirelRoom;
                        List<int> playersToClose = new List<int>();
                        foreach (var p in rvRoom.Players)
                        {
                            var player = p.Value;
                            if (!player.IsLocal)
                                if (string.Equals(player.EMail, user.EMail, StringComparison.InvariantCultureIgnoreCase))
                                    playersToClose.Add(p.Key);
                        }
                        if (playersToClose.Count > 0)
                        {
                            ProjectOperation op = new ProjectOperation();
                            op.code = ProjectOperation.Code.ForceClose;

                            // One ForceClose operation object is sent to each collected player Id.
                            foreach (var pid in playersToClose)
                                client.OpProject_Operation(op, pid);
                        }
                    }

                    // Removing the current user unloads the project by clearing
                    // LoadedProject.Instance, so the team is not reloaded in that case.
                    if (string.Equals(user.EMail, vim.UserInfo.CurrentUserEMail, StringComparison.CurrentCultureIgnoreCase))
                        LoadedProject.Instance = null;
                    else
                    {
                        requestUpdateUsers();
                        vim.Marker.api.TeamUpdate();
                    }
                }
            });

            return process;
        }

        public IAsyncProcess Change(Project.TeamUser user, IRightLevelDescriptor level)
        {
            if (!this.IsCurrentInstance)
                return new AsyncProcessRight().setResult(new ResultInfo(Result.Failed));

            var process = new AsyncProcessRight();
            var inst = this;
            amazon.lib.RevisionControl.Request_ProjectTeamRoleEdit(this.prjectReference, user.MemberId.ToString(), level.Id, res => 
            {
                if (inst != ProjectRights.instance)
                    return;

                process.setResult(res);
                if (res.IsOk)
                {
                    requestUpdateUsers();
                    var client = NetworkBaseClient.Instance;
                    if ((client != null) && client.IsReady)
                        client.OpProject_Operation(new ProjectOperation() { code = ProjectOperation.Code.TeamUpdated });
                    // Permissions are refreshed only when the changed user is the current user and
                    // the marker view is open.
                    if (string.Equals(user.EMail, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (vim.Marker.api.IsOpen())
                            vim.Marker.api.PermissionUpdate();
                    }
                }
            });
            return process;
        }

        /// <summary>
        /// The first owner seen is stored as given, and later owner data is merged into it. Users
        /// not in the team are skipped, so a cached member who has left is removed as unvisited.
        /// Example: cached x and y, incoming y changed and z new gives y updated and reported, z
        /// added, and x removed.
        /// </summary>
        private void updateUsers(List<ralveto.Project.TeamUser> lst)
        {
            if (TeamMap == null)
                TeamMap = new Dictionary<string, Project.TeamUser>();
            if (Team == null)
                Team = new List<Project.TeamUser>();

            var unvisitedUsers = new List<Project.TeamUser>(Team);
            var changedUsers = new List<Project.TeamUser>();

            foreach (ralveto.Project.TeamUser userData in lst)
            {
                if (userData.IsOwner)
                {
                    if (Owner == null)
                        Owner = userData;
                    else
                    {
                        if (!Owner.Equals(userData))
                            changedUsers.Add(Owner);
                        Owner.set(userData);
                    }
                    continue;
                }

                if (!userData.InProjectTeam)
                    continue;

                if (TeamMap.ContainsKey(userData.EMail))
                {
                    ralveto.Project.TeamUser memo = TeamMap[userData.EMail];
                    if (!memo.Equals(userData))
                        changedUsers.Add(memo);
                    memo.set(userData);
                    unvisitedUsers.Remove(memo);
                }
                else
                {
                    TeamMap.Add(userData.EMail, userData);
                    Team.Add(userData);
                }
            }

            foreach (ralveto.Project.TeamUser userData in unvisitedUsers)
            {
                TeamMap.Remove(userData.EMail);
                Team.Remove(userData);
            }

            // Each handler call is wrapped, so one exception is logged and the remaining users are
            // still reported.
            if (OnTeamUserChanged != null)
            {
                foreach (var chUser in changedUsers)
                    try
                    {
                        OnTeamUserChanged(chUser);
                    }
                    catch (Exception e)
                    {
                        DebugConsole.LogError("ProjectRights.OnTeamUserChanged Exception: {0}", e.ToString());
                    }
            }
            
        }

        private bool updatingUsers = false;
        /// <summary>
        /// Like requestUpdateRights, a call made while a team request is pending is ignored.
        /// </summary>
        public void requestUpdateUsers()
        {
            if (updatingUsers)
                return;

            updatingUsers = true;
            var inst = this;
            amazon.lib.RevisionControl.Request_ProjectTeam(this.prjectReference, (res, answerProject, lst) =>
            {
                // The flag is cleared before the stale check; any result other than Ok leaves both
                // caches untouched.
                updatingUsers = false;
                if (inst != ProjectRights.instance)
                    return;

                if (res != Result.Ok)
                    return;
                // Both caches receive the same list, but only ProjectRights filters it by owner
                // and team membership.
                updateUsers(lst);
                (this.LicenseManager as LicenseManager).updateUsers(lst);
                onWasChanged();
            }, true);
        }

        /// <summary>
        /// Requires the manager to be the concrete LicenseManager.
        /// </summary>
        public void requestUpdateRights()
        {
            (this.LicenseManager as LicenseManager).requestUpdateRights();
        }

        private void updateUsersAndRights()
        {
            requestUpdateUsers();
            requestUpdateRights();
        }

        private void onProjectWillUnloaded(ralveto.Project prj, bool isQuit)
        {
            // Clears the singleton unconditionally; the next access to Instance with a loaded
            // project builds a fresh one.
            ProjectRights.instance = null;
            LoadedProject.OnProjectWillUnloaded -= onProjectWillUnloaded;
            LoadedProject.OnProjectWasChanged -= onProjectWasChanged;
        }

        private void onProjectWasChanged(ralveto.Project prj)
        {
            // Reloading the same project keeps the cached instance; a null project or a different
            // reference discards it.
            if ((prj == null) || (!prj.GetProjectReference().Equals(this.prjectReference)))
            {
                ProjectRights.instance = null;
                LoadedProject.OnProjectWillUnloaded -= onProjectWillUnloaded;
                LoadedProject.OnProjectWasChanged -= onProjectWasChanged;
            }
        }
    }



    /// <summary>
    /// A synchronous result holder: it starts incomplete with an Ok result, so IsCompleted must be
    /// checked before Result or ResultObject is read.
    /// </summary>
    public sealed class AsyncProcessRight : IAsyncProcess
    {
        public AsyncProcessRight()
        {
        }

        public void Dispose()
        {
        }

        /*
         * progress methods
         */
        private float progress = 0.0f;
        /// <summary>
        /// Returns this for chaining and does not mark the process complete.
        /// </summary>
        public AsyncProcessRight setProgress(float progress, string information)
        {
            this.progress = progress;
            this.information = information;
            return this;
        }

        public float Progress { get { return progress; } }

        string information = string.Empty;
        public string Information { get { return information; } }

        ResultInfo result = ResultInfo.Ok;
        public ResultInfo Result { get { return result; } }

        /// <summary>
        /// Sets progress to 1 and marks the process complete; calling it again overwrites the
        /// result.
        /// </summary>
        public AsyncProcessRight setResult(ResultInfo result, object resultObject = null)
        {
            this.result = result;
            this.resultObject = resultObject;
            this.progress = 1.0f;
            isCompleted = true;
            return this;
        }

        bool isCompleted = false;
        public bool IsCompleted { get { return isCompleted; } }

        object resultObject;
        public object ResultObject { get { return resultObject; } }
    }
}
