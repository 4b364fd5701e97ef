namespace Notifier.protocol
{
    /// <summary>
    /// Values are sent over the wire, so existing numbers must not be reused or changed.
    /// </summary>
    public enum EventEnum
    {
        Join = 1,
        Leave = 2,
        Props = 3,

        CameraPosition = 4,

        CameraRequest_Join = 5,
        CameraAnswer_Join_Cancel = 6,
        CameraRequest_Swap = 7,
        CameraRequest_Swap_Cancel = 8,
        CameraAnswer_Swap_Cancel = 9,

        Marker_Operation = 10,
        Viewpoint_Operation = 11,
        Project_Operation = 12,
        Mail_Operation = 13,
        License_Operation = 14,
    }

    // Photon operation codes
    public enum OperationEnum
    {
        /// <summary>
        /// Operation codes are shared with the server, so changing a value breaks compatibility.
        /// </summary>
        Authenticate = 1,
        Join = 2,
        Leave = 3,
        CameraShare = 4,
        Unique = 5,
    }

    public enum ReturnEnum
    {
        OperationNotAllowedInCurrentState = 1,
        AuthenticationFailed = 2,
        Exception = 3,
    }


    // Photon argument codes
    public enum ArgId
    {
        Room = 1,

        Auth = 2,

        CameraShareCommand = 3,         
        /// <summary>
        /// Not sent to the server; the master is taken from the avatar id.
        /// </summary>
        CameraShareMaster = 4,          // client side only, left to derive from Avatar.Id
        CameraShareSlave = 5,           // client side only

        Guid = 6,

        LicenseId = 7,

    }


    public enum PropertyId
    {
        NickName = 1,
        ActorFlags = 2,
        /// <summary>
        /// Actor id of the master whose camera drives this client.
        /// </summary>
        MasterCameraActorID = 3,        // camera of master that drives the camera of this client. actorID. I'm master to others of this id


        /// <summary>
        /// Values 4 to 10 are unused; new ids must not collide with the server's table.
        /// </summary>
        SemanticsTable = 11,
        FirstName = 12,
        LastName = 13,
        FOV = 14,
        VisibilityDistance = 15,
        CameraHeight = 16,
        BacklightObject = 17,
        ShowObjectInfo = 18,
        ClippingPlane = 19,
        AvatarUrl = 20,
        EMail = 21,
        SheetPort = 22,

        SheetPortPosition = 23,
        BacklightObjects = 24,


        Isolate = 25,
        BacklightObjectsAux = 26,
    }

    public enum CameraShareCommandEnum
    {
        Join = 1,
        SlaveBreak = 2,
        MasterBreak = 3,
        Swap = 4,
    }


    /// <summary>
    /// Bit flags meant to be combined with OR, so each new flag needs its own unused bit.
    /// </summary>
    public enum ActorFlag
    {
        Editor              = 0x00000001,   // If an actor is an editor
        Dublicate           = 0x00000002,
        Ignore              = 0x00000004,
        Master              = 0x00000008,
        DisableCameraShare  = 0x00000010,
        DisableIssues       = 0x00000020,
        IsSlave             = 0x00000040,   // the actor's camera follows a master (camera share)
    }
}
