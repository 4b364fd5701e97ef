/*
 * Declares the list builder type for shared-user rows, and the wrapper that pairs a team user with
 * its rights level and an edit flag.
 */
using UnityEngine;
using UnityEngine.UI;

public class ShareUserListBuilder : ReusableItemController5<ShareUserModel, ShareUserView>
{
}

public class TeamUserWrapper
{
    public ralveto.Project.TeamUser user;
    public project.settings.IRightLevelDescriptor rights;
    public bool canEditRights = true;

    public string EMail { get {  return user.EMail; } }
    public string FullName { get { return user.FullName; } }
}
