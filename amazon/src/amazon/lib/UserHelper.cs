using System;

namespace amazon.lib
{
    /// <summary>
    /// How the user's rights are read: through the licences the user works under (useLic), or
    /// through the project's own team; NoAccessValue is the access level of a user without rights.
    /// </summary>
    public static class UserHelper
    {
        public static bool useLic = true;

        public const ProjectAccess NoAccessValue = ProjectAccess.NONE;
    }

    /// <summary>
    /// A chunk of the scene that the server and the local copy tell apart (changed on both sides,
    /// or one hash for two kinds of chunk): the update starts again from the server's state.
    /// </summary>
    public class SceneConflictException : Exception
    {
        public ulong Hash { get; private set; }

        public SceneConflictException(ulong hash, string reason)
            : base(string.Format("Scene conflict at chunk {0}{1}", hash, reason == null ? string.Empty : " (" + reason + ")"))
        {
            Hash = hash;
        }
    }
}
