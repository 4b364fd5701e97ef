/*
 * Identifies every screen and box the UI can show. Members have no explicit values, so they count
 * up from NONE = 0 in declaration order, and PROJECTS_GALLERY_SCREEN is 8.
 */
namespace application.logic
{
    public enum ScreensEnum
    {
        NONE,
        INITIALIZATiON,
        PROGRESS_SCREEN,
        SCENE_SCREEN,
        OBJECT_INFO_SCREEN,
        MODAL_SCREEN,
        MODAL_BOX,
        MEASSAGE_BOX,
        PROJECTS_GALLERY_SCREEN,
        PROJECT_REVISINS_SCREEN,
        SELECT_NAVIGATION_MODE_SCREEN,
        SCREENSHOTS_GALLERY_SCREEN,
        SCREENSHOT_FULLVIEW_SCREEN,
        TRACKS_GALLERY_SCREEN,
        TRACK_FULLVIEW_SCREEN,
        ATTACHMENTS_GALLERY_SCREEN,
        ATTACHMENT_FULL_VIEW,
        SETTINGS_SCREEN,
        NEW_PROJECT_SCREEN,

        /// <summary>
        /// The blank line does not restart numbering: PROJECT_SHARE_SETTINGS_SCREEN is 19 and
        /// OBSERVER_SCREEN ends at 39. Inserting a member anywhere but the end shifts every later
        /// value.
        /// </summary>
        PROJECT_SHARE_SETTINGS_SCREEN,
        PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN,
        PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN,
        PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN,
        PROJECT_PROPERTIES_SETTINGS_SCREEN,
        PROJECT_VISUAL_SETTINGS_SCREEN,
        PROJECT_OPTIMIZATION_SETTINGS_SCREEN,

        CREATE_MARKER_CAD,
        RULER_SCREEN,
        SECTION_CUT,
        TUTORIAL_SCREEN,
        REPORTING_SCREEN,
        SHEETS_GALLERY_SCREEN,
        SHEET_FULLVIEW_SCREEN,
        SHEETS_IMPORT_SCREEN,
        DOCUMENT_REVISIONS_SCREEN,
        ABOUT_SCREEN,
        MAP_SCREEN,
        TRACK_RECORDER_SCREEN,
        TRACK_VIEWER_SCREEN,
        OBSERVER_SCREEN,
    };
}
