/*
 * Defines integer codes for an issue tracker host: one bit set for tracker state, one for host
 * extensions, and StatActionType, which gives each tracked action a fixed number, covering
 * installation, export, issues, clashes, markup, viewer tools, sheets, revisions, materials,
 * textures and reports.
 */
namespace vim
{
    /// <summary>
    /// Bits combine with OR, so WindowVisible | ProjectOpen is 3; the enum has no Flags attribute,
    /// so 3 formats as the number rather than as member names.
    /// </summary>
    public enum IssueTrackerStateBits
    {
        WindowVisible = 1 << 0,
        ProjectOpen = 1 << 1,
    }

    /// <summary>
    /// A single bit so far, ClashDetection being 1, so later extensions can take 2, 4 and so on.
    /// </summary>
    public enum IssueTrackerHostExtensionBits
    {
        ClashDetection = 1 << 0,
    }

    /// <summary>
    /// Every member has an explicit number, so reordering lines keeps values; values run from 1 to
    /// 128, apart from ExportCancel.
    /// </summary>
    public enum StatActionType
    {
        InstallationStart = 1,
        InstallationFinish = 2,
        ExportCreateNewProject = 3,
        ExportLink = 4,
        ExportUnLink = 5,
        ExportLinkAppend = 6,
        ExportLinkOverwrite = 7,
        ExportStart = 8,
        ExportSuccessful = 9,
        ExportFailed = 10,
        ExportSchedulerEnabled = 11,
        ExportScheduledStart = 12,
        ExportScheduledSuccessful = 13,
        ExportScheduledFailed = 14,
        CreateNewIssue = 15,
        CreateNewClash = 16,
        IssueComment = 17,
        IssueEditMarkup = 18,
        IssueAttachImage = 19,
        IssueAttachPhoto = 20,
        IssueAttachPDF = 21,
        IssueChangeStatus = 22,
        IssueChangeTitle = 23,
        IssueChangeDeadline = 24,
        IssueChangeAssigne = 25,
        IssueChangeReporter = 26,
        IssueChangePublic = 27,
        IssueChangeWatchers = 28,
        IssueChangeTags = 29,
        IssueFilterPreset = 30,
        IssueChangeSortingOrder = 31,
        IssueFilterByAssignee = 32,
        IssueFilterByTag = 33,
        IssueFilterSheet = 34,
        ClashesFilterByDiscipline = 35,
        ClashesFilterByCategory = 36,
        ClashesFilterByLevel = 37,
        ClashesFilterBySourceFile = 38,
        ClashesFilterByTest = 39,
        ClashesFilterByGridX = 40,
        ClashesFilterByGridY = 41,
        MarkupCallout = 42,
        MarkupText = 43,
        MarkupArrow = 44,
        MarkupEllipse = 45,
        MarkupPolyline = 46,
        MarkupRectangle = 47,
        MarkupReplaceBackgroundWithImage = 48,
        MarkupReplaceBackgroundWithPhoto = 49,
        IssuesMultiedit = 50,
        IssuesExport = 51,
        IssuesImport = 52,
        IssueJumpToCAD = 53,
        IssueReportFromViewer = 54,
        OpenViewer = 55,
        OpenOculusViewer = 56,
        ProjectUpload = 57,
        CreateNewBlankProject = 58,
        ImportScene = 59,
        ProjectSaveAs = 60,
        ProjectExporttoEXE = 61,
        LaunchEditor = 62,
        UseSketchMode = 63,
        AddWatermark = 64,
        ProjectChangeThumbnail = 65,
        Projectmemberinvited = 66,
        ToggleWalk = 67,
        CreateViewpoint = 68,
        ChangeHomeViewpoint = 69,
        UpdateViewpoint = 70,
        Ruler = 71,
        Map = 72,
        MapJump = 73,
        SectionCutPlane = 74,
        SectionCutBox = 75,
        SectionCutOverSheet = 76,
        CreateVideoTrack = 77,
        PlayVideoTrack = 78,
        ToggleIssuePins = 79,
        JumpHome = 80,
        FilterDiscipline = 81,
        FindObject = 82,
        CategoryVisibility = 83,
        CategoryXRay = 84,
        ObjectClick = 85,
        ImportPDF = 86,
        CreateSheetFolder = 87,
        FilterSheets = 88,
        SheetRevisionView = 89,
        SheetRevisionRevert = 90,
        SheetsMove = 91,
        ProjectRevisionView = 92,
        ProjectRevisionRevert = 93,
        ProjectLoadFullCache = 94,
        ProjectClearCache = 95,
        /// <summary>
        /// Rooms is 97, since no member has the value 96.
        /// </summary>
        Rooms = 97,
        RoomTeleport = 98,
        CameraShareSessionStarted = 99,
        CalculateLightmap = 100,
        ChangeMaterial = 101,
        DoubleSided = 102,
        CompressTexturesforiPad = 103,
        CompressTexturesfordesktop = 104,
        DisableCollisions = 105,
        HideSmallObjects = 106,
        ChangeTexture = 107,
        ChangeColor = 108,
        DownloadFullPackage = 109,
        Createreport = 110,
        Schedulerecurringreport = 111,
        SendReportNow = 112,
        ProjectSync = 113,
        MarkupUndo = 114,
        MarkupRedo = 115,
        SheetTagsEdit = 116,
        MapIssueJump = 117,
        OpenHTCViveViewer = 118,
        MarkupPen = 119,
        markers_update = 120,
        CHANGE_CAD_CLICK = 121, // export into a new scene
        CAD_SEL_CREATE = 122, // export into a chosen scene
        MarkupViewPort = 123,
        SHEDULER_SERVER_DISABLED_INSIDE_VIEWER = 124,
        RULLER_TIME = 125, // seconds with the ruler on ("duration")
        WALK_MODE_TIME = 126, // seconds in walk mode ("duration")
        SAVE_PHOTO = 127,
        KToolbarOperationSelected = 128,
        /// <summary>
        /// These three share values with ExportStart 8, ExportSuccessful 9 and
        /// ExportSchedulerEnabled 11, so the enum cannot tell them apart and formatting such a
        /// value may yield either name.
        /// </summary>
        Export = ExportStart,
        ExportOK = ExportSuccessful,
        ENABLE_PREVIEW = ExportSchedulerEnabled,
        /// <summary>
        /// ExportCancel stands apart at 200, above the 1 to 128 range of the other members.
        /// </summary>
        ExportCancel = 200,
    }
}
