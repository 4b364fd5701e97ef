/*
 * Project team membership and rights with change tracking: the owner, the team as a list and a
 * string-keyed map, and async invite, remove and change calls. OnTeamUserChanged is a settable
 * delegate property, not an event, so assigning it replaces any earlier handler.
 */
using System;
using System.Collections.Generic;
using threading;
using ralveto;
using static ralveto.Project;

namespace project.settings
{
    public interface IProjectRights:IChangeable
    {
        ILicenseManager LicenseManager { get; }
        //project properties;
        TeamUser Owner { get; }
        List<TeamUser> Team { get; }
        Dictionary<string, TeamUser> TeamMap { get; }

        IAsyncProcess Invite(IList<string> invitees, IRightLevelDescriptor level);
        IAsyncProcess RemoveInvitee( TeamUser invitee);
        IAsyncProcess Change(TeamUser user, IRightLevelDescriptor level);

       
        Action<TeamUser> OnTeamUserChanged { get; set; }

    }
}
