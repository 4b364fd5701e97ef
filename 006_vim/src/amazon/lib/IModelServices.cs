namespace amazon.lib
{
    /// <summary>
    /// Login ticket: the value is read-only, the secret can be replaced.
    /// </summary>
    public interface ITicket
    {
        bool SlidingExpiration { get; set; }
        string Value { get; }
        string Secret { get; set; }

        void UpdateAvatar(string avatarUrl);
    }

    /// <summary>
    /// Cloud project result codes: zero is success, negatives are errors, positives are non-error
    /// outcomes the caller must still handle.
    /// </summary>
    public enum Result
    {
        /// <summary>
        /// Licence role codes sit below the other errors; add new errors below the lowest value.
        /// </summary>
        LicenseAccessRoleCommonError = -34, // role/user/capability not found/not exists on call 'grant'
        LicenseAccessRoleSameNameExist = -33, // role already exist on call 'create', nothing done (call 'grant' to update role)
    
        UserPending = -32, //Project is now in pending state, but, user is not allowed to proceed to open/checkout/etc.
        ProjectArchived = -31,
        UnknowProjectVersion = -30,
        SQLError = -29,
        LicenseExpired = -28,
        LicenseOverflow = -27,
        RoomNotReady = -26,
        WrongLocalStoragePath = -25,
        StorageMismatch = -24,
        RequestEntityTooLarge = -23,
        NoVimedScene = -22,
        Offline = -21,
     
        Forbidden = -20,
        OutOfMemory = -19,
        ProjectNeedCommit = -18,
        NoSuchMarker = -17,
        MissingObject = -16,
        ProjectLimitExceeded = -15,
        ServerDown = -14,
        WrongVersion = -13,
        DBError = -12,
        WrongParameters = -11,
        ProjectLocked = -10,
        IdentificationFailed = -9,
        AuthenticationFailed = -8,
        NoConnections = -7,
        AccessDenied = -6,
        AmazonError = -5,
        IOError = -4,
        UnexpectedError = -3,
        NoRemoteProject = -2,
        NeedsUpdate = -1,
        Ok = 0,
        OK = Ok,
        /// <summary>
        /// Outcomes above zero are not failures but do not mean the work was done as asked.
        /// </summary>
        RemotedProjectExist = 1,
        NoChanges = 2,
        Conflict = 3,
        UserCancel = 4,
        NoScenes = 5,
    }
}
