/*
 * Holds the client-side cache of a license's right levels (Rights and RightsMap, keyed by Id) and
 * of its team users (Users and UsersMap, keyed by EMail), and sends the revision-control requests
 * that read, create and remove levels. Each request first checks that its ProjectRights is the
 * current instance and has a nonzero license_id, otherwise it returns a failed process that has
 * already completed. Callbacks do nothing once the ProjectRights has been replaced; otherwise they
 * complete the AsyncProcessRight returned to the caller. createLevel and requestUpdateRights merge
 * server data into the existing descriptor objects, so references held elsewhere stay up to date.
 */
using System;
using System.Collections.Generic;

using amazon.lib;
using amazon.lib.Notifier;

using threading;
using Notifier.protocol;
using ralveto;

namespace project.settings
{
    public class LicenseManager : ILicenseManager
    {
        /*
         * instancing
         */
        public LicenseManager(ProjectRights projectRights)
        {
            this.projectRights = projectRights;
        }


        /*
         * Properties
         */
        public ProjectRights projectRights { get; private set; }

        /// <summary>
        /// Rights and RightsMap hold the same descriptor objects; both stay null until the first
        /// successful list response.
        /// </summary>
        public List<IRightLevelDescriptor> Rights { get; private set; }
        public Dictionary<int, RightLevelDescriptor> RightsMap { get; private set; }

        /// <summary>
        /// Filled by ProjectRights with the whole team list, so owners and users outside the team
        /// are kept here too.
        /// </summary>
        public List<ralveto.Project.TeamUser> Users { get; private set; }
        public Dictionary<string, ralveto.Project.TeamUser> UsersMap { get; private set; }

        /*
         * IChangeable - empty for now
         */
        public bool IsChanged { get { return false; } }
        /// <summary>
        /// Raised after each users merge and each successful rights merge, even when nothing
        /// differed.
        /// </summary>
        public event Action OnWasChanged;
        void onWasChanged() { if (OnWasChanged != null) OnWasChanged(); }

        public IAsyncProcess ApplyChanges()
        {
            // Nothing is ever pending, so applying always reports failure at once.
            return new AsyncProcessRight().setResult(new ResultInfo(Result.Failed));
        }

        public void Revert()
        {
        }

        /// <summary>
        /// A header whose Id is already cached updates that descriptor in place; an unknown one is
        /// added to both Rights and RightsMap. The returned RightLevel pairs the descriptor with
        /// the full role data.
        /// </summary>
        private RightLevel createLevel(amazon.lib.RevisionControl.EdAccessRole _role)
        {
            RightLevelDescriptor descriptor;
            if (RightsMap.TryGetValue(_role.header.Id, out descriptor))
                descriptor.set(_role.header);
            else
            {
                descriptor = new RightLevelDescriptor(_role.header);
                Rights.Add(descriptor);
                RightsMap.Add(descriptor.Id, descriptor);
            }
            return new RightLevel(descriptor, _role);
        }

        /*
         * rights by descriptor
         */
        public IAsyncProcess GetRightLevel(IRightLevelDescriptor header)
        {
            // The header must be a RightLevelDescriptor, because its ed field is read after the
            // cast.
            if ((!this.projectRights.IsCurrentInstance) || (this.projectRights.license_id == 0))
                return new AsyncProcessRight().setResult(new ResultInfo(Result.Failed));

            var level_desc = header as RightLevelDescriptor;
            var process = new AsyncProcessRight();
            amazon.lib.RevisionControl.Request_LicenseRole(this.projectRights.license_id, level_desc.ed, (res, _role) => 
            {
                // A stale callback returns without completing the process, so that process stays
                // incomplete.
                if (!this.projectRights.IsCurrentInstance)
                    return;

                RightLevel level = null;
                if (res.IsOk)
                    level = createLevel(_role);
                // On failure the process completes with a null ResultObject.
                process.setResult(res, level);
            });

            return process;
        }

        public IAsyncProcess CreateRightLevel(IRightLevel level)
        {
            if ((!this.projectRights.IsCurrentInstance) || (this.projectRights.license_id == 0))
                return new AsyncProcessRight().setResult(new ResultInfo(Result.Failed));

            // The level must be a RightLevel, whose role data is sent as is.
            var _role = (level as RightLevel).get();

            var process = new AsyncProcessRight();
            amazon.lib.RevisionControl.Request_LicenseRoleCreate(this.projectRights.license_id, _role, (res, _role_) =>
            {
                if (!this.projectRights.IsCurrentInstance)
                    return;

                RightLevel _level = null;
                if (res.IsOk)
                {
                    _level = createLevel(_role_);
                    // createLevel has already cached the new level, so the list merge that follows
                    // updates it rather than adding it twice; other clients are then told the
                    // license changed.
                    requestUpdateRights();
                    var client = NetworkBaseClient.Instance;
                    if ((client != null) && client.IsReady)
                        client.OpLicense_Operation(new LicenseOperation() { code = LicenseOperation.Code.LicenseUpdated });
                }
                process.setResult(res, _level);
            });
            return process;
        }

        public IAsyncProcess RemoveRightLevel(IRightLevelDescriptor header, IRightLevelDescriptor replacementLevel)
        {
            if ((!this.projectRights.IsCurrentInstance) || (this.projectRights.license_id == 0))
                return new AsyncProcessRight().setResult(new ResultInfo(Result.Failed));

            var level_id = header.Id;
            // 0 is sent as the replacement Id when no replacement level is given.
            int replacement_level_id = 0;
            if (replacementLevel != null)
                replacement_level_id = replacementLevel.Id;

            var process = new AsyncProcessRight();
            amazon.lib.RevisionControl.Request_LicenseRoleDelete(this.projectRights.license_id, level_id, replacement_level_id, res =>
            {
                if (!this.projectRights.IsCurrentInstance)
                    return;
             
                // The process completes before the caches refresh, so observers may still see the
                // removed level in Rights.
                process.setResult(res);
                if (res.IsOk)
                {
                    requestUpdateRights();
                    var client = NetworkBaseClient.Instance;
                    if ((client != null) && client.IsReady)
                        client.OpLicense_Operation(new LicenseOperation() { code = LicenseOperation.Code.LicenseFeaturesChanged });

                    // Only with a replacement level are members reassigned, so only then is the
                    // team reloaded and TeamUpdated broadcast.
                    if (replacementLevel != null)
                    {
                        this.projectRights.requestUpdateUsers();
                        if ((client != null) && client.IsReady)
                            client.OpProject_Operation(new ProjectOperation() { code = ProjectOperation.Code.TeamUpdated });
                    }
                    vim.Marker.api.PermissionUpdate();
                }
            });

            return process;
        }

        /// <summary>
        /// Merges by EMail: with cached a and b and an incoming list of b and c, b is updated in
        /// place, c is added and a is removed. If an EMail repeats in the list, the later entry
        /// updates the object added by the earlier one.
        /// </summary>
        public void updateUsers(List<ralveto.Project.TeamUser> lst)
        {
            if (UsersMap == null)
                UsersMap = new Dictionary<string, ralveto.Project.TeamUser>();
            if (Users == null)
                Users = new List<ralveto.Project.TeamUser>();

            // A copy, so removing matched users does not change Users while it is being read.
            var unvisitedUsers = new List<ralveto.Project.TeamUser>(Users);
            foreach (ralveto.Project.TeamUser userData in lst)
            {
                if (UsersMap.ContainsKey(userData.EMail))
                {
                    ralveto.Project.TeamUser memo = UsersMap[userData.EMail];
                    memo.set(userData);
                    unvisitedUsers.Remove(memo);
                }
                else
                {
                    UsersMap.Add(userData.EMail, userData);
                    Users.Add(userData);
                }
            }

            foreach (ralveto.Project.TeamUser userData in unvisitedUsers)
            {
                UsersMap.Remove(userData.EMail);
                Users.Remove(userData);
            }

            onWasChanged();
        }

        /// <summary>
        /// While a list request is pending, further calls are ignored, not queued.
        /// </summary>
        private bool updatingRights = false;
        public void requestUpdateRights()
        {
            if (updatingRights)
                return;

            // Without a license no request is sent and the flag stays false.
            if (projectRights.license_id == 0)
                return;

            updatingRights = true;
            amazon.lib.RevisionControl.Request_LicenseRoleList(projectRights.license_id, (resInfo, id, list) =>
            {
                // The flag is cleared before the stale check, so even a stale response releases
                // it.
                updatingRights = false;
                if (!projectRights.IsCurrentInstance)
                    return;

                if (resInfo.IsOk)
                {
                    if (Rights == null)
                        Rights = new List<IRightLevelDescriptor>();
                    if (RightsMap == null)
                        RightsMap = new Dictionary<int, RightLevelDescriptor>();

                    // Starts with every cached level; whatever the new list does not match is
                    // removed afterwards.
                    var unvisitedLevels = new List<RightLevelDescriptor>();
                    foreach (IRightLevelDescriptor rights in Rights)
                        unvisitedLevels.Add(rights as RightLevelDescriptor);
                    
                    foreach (amazon.lib.RevisionControl.EdAccessRoleHeader levelHeader in list)
                    {
                        if (RightsMap.ContainsKey(levelHeader.Id))
                        {
                            RightLevelDescriptor memo = RightsMap[levelHeader.Id];
                            memo.set(levelHeader);
                            unvisitedLevels.Remove(memo);
                        }
                        else
                        {
                            var descriptor = new RightLevelDescriptor(levelHeader);
                            RightsMap.Add(descriptor.Id, descriptor);
                            Rights.Add(descriptor);
                        }
                    }

                    foreach (RightLevelDescriptor level in unvisitedLevels)
                    {
                        RightsMap.Remove(level.Id);
                        Rights.Remove(level);
                    }

                    onWasChanged();
                }
            });
        }
    }
}
