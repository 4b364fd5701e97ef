/*
 * Right levels and licensed users, with change tracking from IChangeable. Fetching, creating and
 * removing a level each return an async process, and removal takes a second descriptor as the
 * replacement level.
 */
using System.Collections.Generic;
using threading;
using ralveto;
using static ralveto.Project;

namespace project.settings
{
    public interface ILicenseManager:IChangeable
    {
        List<IRightLevelDescriptor> Rights { get; }
        List<TeamUser> Users { get; }
        Dictionary<string, TeamUser> UsersMap { get; }

        IAsyncProcess GetRightLevel(IRightLevelDescriptor header);
        IAsyncProcess CreateRightLevel(IRightLevel level);
        IAsyncProcess RemoveRightLevel(IRightLevelDescriptor header, IRightLevelDescriptor replacementLevel);
    }
}
