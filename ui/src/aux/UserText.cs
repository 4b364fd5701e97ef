/*
 * Supplies the interface's user-facing text. Each static property passes a fixed English string to
 * GetLocalizedString, which asks the LocalizationImpl singleton for a translation and returns the
 * same string when that instance tests false. The English text therefore serves both as the lookup
 * key and as the default display text. Many strings contain composite-format placeholders such as
 * {0} that callers fill after the lookup returns, so a translation has to keep those placeholders.
 * A few properties return fixed text or format patterns without any lookup, and a group of key
 * fields and a dictionary at the end hold extra keys and labels as plain strings.
 */
using System.Collections.Generic;
using Daltalia.Localization;

namespace aux
{
    /// <summary>
    /// The class is static and keeps no cached text. Every getter computes its value again on each
    /// read, so the text follows whatever state the localization singleton has at the moment the
    /// property is read, not when the class was first used.
    /// </summary>
    public static class UserText 
    {
        /// <summary>
        /// This is a compile-time constant rather than a localized property, so it is never
        /// translated. Its value is copied into each compiled caller, which means any code that
        /// uses it must be recompiled to see a change.
        /// </summary>
        public const string unknownProjectTitle = "";
        
        /// <summary>
        /// This is a plain message with no placeholders, looked up again on every read.
        /// </summary>
        public static string ErrorOnDocumentOpen { get { return GetLocalizedString("Failed to open document"); } }

        /// <summary>
        /// The key holds a {0} placeholder and escaped quotes. The lookup works on the whole
        /// template, so a caller formats it afterwards, for example by putting a document name into
        /// {0}. If a translation drops or renumbers {0}, that later formatting will change or fail.
        /// </summary>
        public static string InvalidDocument { get { return GetLocalizedString("Document \"{0}\" is invalid or unsupported"); } }

        public static string SheetExportFailed { get { return GetLocalizedString("Export of sheet \"{0}\" failed"); } }

        /// <summary>
        /// The space before the argument list here and in other getters is only layout. It resolves
        /// to the same GetLocalizedString call.
        /// </summary>
        public static string Synchronization { get { return GetLocalizedString ("Synchronization"); } }

        public static string Opening { get { return GetLocalizedString("Opening"); } }

        public static string OpeningScene { get { return GetLocalizedString("Opening scene"); } }

        public static string LoadingCache { get { return GetLocalizedString("Loading cache"); } }

        /// <summary>
        /// The key is passed exactly as written, including its capital letters. The fallback text
        /// keeps that capitalization.
        /// </summary>
        public static string MakeCurrent { get { return GetLocalizedString ("Make Current"); } }

        public static string ProjectSaveAs { get { return GetLocalizedString ("Saving project as"); } }

        /// <summary>
        /// What is shown is the key text, whatever the property name suggests. This key is a single
        /// word with no placeholder, unlike Exporting further down, which carries {0}.
        /// </summary>
        public static string ProjectExportToEXE { get { return GetLocalizedString("Exporting"); } }
        
        /// <summary>
        /// These titles are upper-case keys. When no translation applies, the fallback displays
        /// them in capitals exactly as typed.
        /// </summary>
        public static string InfomationTitle { get { return GetLocalizedString("INFORMATION"); } }
        public static string ErrorTitle { get { return GetLocalizedString("ERROR"); } }
        public static string ConfirmationTitle { get { return GetLocalizedString("CONFIRMATION"); } }

        /// <summary>
        /// These button captions are one-word keys. Every dialog that reads the same property gets
        /// the same translation.
        /// </summary>
        public static string Yes { get { return GetLocalizedString("Yes"); } }
        public static string No { get { return GetLocalizedString("No"); } }
        public static string OK { get { return GetLocalizedString("OK"); } }
        public static string Cancel { get { return GetLocalizedString("Cancel"); } }
        public static string Continue { get { return GetLocalizedString("Continue"); } }
        public static string Download { get { return GetLocalizedString("Download"); } }
        public static string All { get { return GetLocalizedString("All"); } }
        public static string Skip { get { return GetLocalizedString("Skip"); } }
        public static string Retry { get { return GetLocalizedString("Retry"); } }
        public static string SyncAnyway { get { return GetLocalizedString("Sync anyway"); } }
        /// <summary>
        /// Each of these three keys ends with a colon, so the colon is part of both the key and the
        /// fallback text. A caller only needs to add the message that follows.
        /// </summary>
        public static string Error { get { return GetLocalizedString("Error:"); } }
        public static string Warning { get { return GetLocalizedString("Warning:"); } }
        public static string Info { get { return GetLocalizedString("Info:"); } }

        /// <summary>
        /// The multi-line layout is the same as the one-line form used elsewhere: a get-only
        /// property that makes one lookup per read.
        /// </summary>
        public static string InstallUpdate
        {
            get { return GetLocalizedString("Install Update"); }
        }

        public static string SkipUpdate
        {
            get { return GetLocalizedString("Skip This Version"); }
        }

        /// <summary>
        /// This returns the infinity sign directly, without GetLocalizedString, so it is the same
        /// in every language.
        /// </summary>
        public static string InfinityChar { get { return "∞"; } }

        /// <summary>
        /// Lower-case member names follow the same pattern. Only the string literal is passed as
        /// the key, so renaming a property never changes its translation.
        /// </summary>
        public static string email { get { return GetLocalizedString("Email"); } }
        public static string login { get { return GetLocalizedString("Login"); } }
        public static string pleaseEnterYourOldPassword { get { return GetLocalizedString("Please enter your old password!"); } }
        public static string pleaseEnterYourNewPassword { get { return GetLocalizedString("Please enter the new password!"); } }
        /// <summary>
        /// This property supplies message text only; no length check happens in this class. The
        /// number 6 is part of the key, so changing it means changing the key that every
        /// translation is looked up by.
        /// </summary>
        public static string thePasswordMustBeAtLeast6CharactersLong { get { return GetLocalizedString("The password must be at least 6 characters long!"); } }
        public static string newPasswordAndPasswordConfirmationDontMatch { get { return GetLocalizedString("New password and password confirmation don't match!"); } }

        /// <summary>
        /// This key differs from the word in the LogOut key below only in spacing and case, so the
        /// two strings are passed as separate keys.
        /// </summary>
        public static string LogInTitle { get { return GetLocalizedString("Log In"); } }

        public static string LogOut { get { return GetLocalizedString("Log out"); } }

        public static string AutoDetect { get { return GetLocalizedString("Auto-Detect"); } }

        /// <summary>
        /// This is a single-word title key, fetched again each time the screen reads it.
        /// </summary>
        public static string projectsScreenTitle { get { return GetLocalizedString("Projects"); } }

        /// <summary>
        /// {0} is filled after the lookup, for example with the name of the item whose revisions
        /// are listed.
        /// </summary>
        public static string revisionsHistoryTitle { get { return GetLocalizedString("Revisions of {0}"); } }

        /// <summary>
        /// This is a lower-case fragment with {0} for a revision value. The caller places it inside
        /// a longer label.
        /// </summary>
        public static string DocumentRevisionX { get { return GetLocalizedString("revision {0}"); } }

        public static string currentRevision { get { return GetLocalizedString("Current"); } }

        public static string latestRevision { get { return GetLocalizedString("Latest"); } }

        /// <summary>
        /// Long sentences are keys too. The whole sentence, including its punctuation and the
        /// version number inside it, is what gets passed to Localize, so editing any character
        /// changes the key.
        /// </summary>
        public static string UpdateYourProjet { get { return GetLocalizedString("Warning! The project is in the old format. We recommend you to open and save it in Evvirel Editor 2.2 or above to avoid potential performance issues."); } }

        /// <summary>
        /// {0} is the project name, filled by the caller after translation. The question expects
        /// one of the Sync or DontSync captions below as the answer.
        /// </summary>
        public static string QuestionSaveProjetChanges { get { return GetLocalizedString ("Project {0} has changes. Do you want to sync them?"); } }

        public static string Sync { get { return GetLocalizedString("Sync"); } }

        public static string DontSync { get { return GetLocalizedString("Don't Sync"); } }

        /// <summary>
        /// {0} is filled by the caller. CloudSaveProjetChanges on the next line is the same action
        /// without a name.
        /// </summary>
        public static string UploadProjectOnTheCloud { get { return GetLocalizedString ("Upload {0} to the cloud"); } }

        public static string CloudSaveProjetChanges { get { return GetLocalizedString("Upload to the cloud"); } }
        public static string LocalSaveProjetChanges { get { return GetLocalizedString ("Save localy"); } }
        /// <summary>
        /// What is displayed is the key text with {0} filled by the caller. The property name plays
        /// no part in the lookup.
        /// </summary>
        public static string DeleteProjetChanges { get { return GetLocalizedString ("Saving changes made in {0}"); } }
        public static string OperationCloudSaveProjetChanges { get { return GetLocalizedString ("Uploading changes"); } }
        public static string OperationUploading { get { return GetLocalizedString ("Uploading"); } }

        /// <summary>
        /// This is one long key sentence. It pairs with the YesConvertMyProjet and
        /// NoConvertMyProjet captions that follow, and CompatibilityOnly is the variant that offers
        /// only the second choice.
        /// </summary>
        public static string ConvertYourProjet { get { return GetLocalizedString("This project was created in previous version of Evvirel. You can either convert it to new format (won't be possible to open in Evvirel 3.x any more) or open it in compatibility view-only mode."); } }
        
        public static string CompatibilityOnly { get { return GetLocalizedString("This project was created in previous version of Evvirel. You can open it in compatibility view-only mode. To convert the project you must have edit rights for the project and have full Evvirel package installed on Windows."); } }
        public static string YesConvertMyProjet { get { return GetLocalizedString("Convert to new format"); } }
        public static string NoConvertMyProjet { get { return GetLocalizedString("Open in compatibility mode"); } }
        public static string OperationTitleConverting { get { return GetLocalizedString("Converting"); } }

        /// <summary>
        /// These update-server messages have no placeholders, so they can be shown directly as
        /// returned.
        /// </summary>
        public static string CantConnectUpdateServer { get { return GetLocalizedString("Can't connect to the update server"); } }
        public static string YouAreOnTheLastestVersion { get { return GetLocalizedString("Good news! You are running the latest version of Evvirel!"); } }
        public static string proxyError { get { return GetLocalizedString("You are now using proxy server. Please check proxy server settings in the Viewer"); } }

        /// <summary>
        /// The key contains a double space and an embedded newline, and both are part of the key.
        /// The newline splits the fallback text onto a second line.
        /// </summary>
        public static string userPasswordTipKey { get { return GetLocalizedString("The password  must contain at least 8 characters with at least\none uppercase letter, one lowercase letter and a number"); } }

        public static string NoProjectsFoundOnCloud { get { return GetLocalizedString("No projects found in cloud!"); } }
        /// <summary>
        /// The caller fills the three placeholders {0}, {1} and {2}. A translation may move them
        /// within the sentence but must keep all three indices. The next property is the
        /// two-placeholder form to use when there is no stack trace.
        /// </summary>
        public static string ProjectListGettingError { get { return GetLocalizedString("Error receiving project list: amazon.lib result: {0}, error message: '{1}', stack trace: '{2}'"); } }
        public static string ProjectListGettingErrorWithoutStackTrace { get { return GetLocalizedString("Error receiving project list: amazon.lib result: {0}, error message: '{1}'"); } }
        public static string noewhorizeFirstInCloud { get { return GetLocalizedString("Error: Please log into the cloud first!"); } }

        /// <summary>
        /// This is a plain warning with no placeholders. The text itself says which documents are
        /// kept and which changes are lost.
        /// </summary>
        public static string SyncRightChanges { get { return GetLocalizedString("You don't have enough rights for this project to sync some of the documents. If you decide to proceed, only the documents with correct rights will be synced. Other changes will be lost."); } }

        /// <summary>
        /// The key starts with a space, which belongs to both the key and the fallback text. A
        /// caller that concatenates it after other text gets a separator without adding one.
        /// </summary>
        public static string SyncError { get { return GetLocalizedString(" Synchronization error: {0}, message: {1}, stack trace: {2}"); } }

        /// <summary>
        /// The key text is the same as ProjectError's further down, so both properties resolve to
        /// one translation entry.
        /// </summary>
        public static string SyncErrorWithoutStackTrace { get { return GetLocalizedString("Error: {0}"); } }

        public static string InvalidLoginOrPassword { get { return GetLocalizedString("Incorrect login or password"); } }

        public static string LicenseExpired { get { return GetLocalizedString("You don't have a valid Evvirel license"); } }

        /// <summary>
        /// This is a plain message. No email format is checked here.
        /// </summary>
        public static string InvalidShareEmails { get { return GetLocalizedString("Some of the email's you entered have wrong format"); } }

        /// <summary>
        /// The singular and plural forms are separate keys. The caller chooses between them, for
        /// example AlreadyInvitedOne for one address and AlreadyInvitedMany for a joined list of
        /// several.
        /// </summary>
        public static string AlreadyInvitedOne
        {
            get { return GetLocalizedString("{0} has already had access to the project. His/her rights remain intact."); }
        }

        public static string AlreadyInvitedMany
        {
            get { return GetLocalizedString("{0} have already had access to the project. Their rights remain intact."); }
        }

        /// <summary>
        /// {0} names the owner, as the text reads. The owner's name is inserted into a sentence
        /// that is otherwise fixed.
        /// </summary>
        public static string TeamInviteNoOwnerChange { get { return GetLocalizedString("{0} is project owner, his/her access level can't be changed here"); } }

        /// <summary>
        /// This takes three placeholders in order: a level name in quotes, a count, and a
        /// parenthesized list. For example, filling 3 for {1} gives a sentence about 3 users, with
        /// the names in the brackets.
        /// </summary>
        public static string TeamInviteRightsChangedForUsers
        {
            get { return GetLocalizedString("Access level changed to \"{0}\" for {1} users ({2})"); }
        }

        /// <summary>
        /// Unlike most properties, this key comes from the static field
        /// TeamInviteLicenseOverflowKey, which is read on every call. Reassigning that field
        /// changes which key is looked up. With no translation, the key token itself is shown
        /// instead of an English sentence.
        /// </summary>
        public static string InviteLicenseOverflow
        {
            get { return GetLocalizedString(TeamInviteLicenseOverflowKey); }
        }

        public static string CreateNewAccessLevel
        {
            get { return GetLocalizedString("Create new access level"); }
        }
        
        /// <summary>
        /// {0} is placed in parentheses at the end of the sentence. The caller decides what goes
        /// there.
        /// </summary>
        public static string InvitesDeniedByRights
        {
            get { return GetLocalizedString("You don't have enough rights to invite new users to the license ({0})"); }
        }

        public static string OpenProjectFromCloudFirst { get { return GetLocalizedString("Please open a project from cloud first!"); } }
        
        /// <summary>
        /// This uses the same key as SyncErrorWithoutStackTrace above, so the two always display
        /// identical text.
        /// </summary>
        public static string ProjectError { get { return GetLocalizedString("Error: {0}"); } }
        public static string InternalError { get { return GetLocalizedString("Internal Error"); } }
        /// <summary>
        /// The single quotes around {0} are literal characters in the template, so the filled value
        /// appears quoted.
        /// </summary>
        public static string logoutError { get { return GetLocalizedString("Error: '{0}'"); } }
        public static string wrongVersion { get { return GetLocalizedString("You must install the new version"); } }

        /// <summary>
        /// This is a long fixed sentence with no placeholders. Any change to its wording changes
        /// the key passed to Localize.
        /// </summary>
        public static string confirmRegistration { get { return GetLocalizedString("You have not confirmed your registration! Please check your mailbox for the activation letter. Until that, you will not be available to log into the Viewer."); } }

        public static string oldSheetFormatWarning { get { return GetLocalizedString("Warning! The project was exported with the old version of Evvirel. Sheets won't be mapping to 3D correctly."); } }

        public static string importSheetAlreadyConnected { get { return GetLocalizedString("Sheet {0} is already connected to imported sheet {1}. Do you want to reconnect it to the current sheet?"); } }

        /// <summary>
        /// The \n in the key becomes a real line break in the fallback text, so the message shows
        /// on two lines.
        /// </summary>
        public static string loginInformationHasExpired { get { return GetLocalizedString("Your login information has expired!\nPlease log in again"); } }
        public static string SystemError { get { return GetLocalizedString("ERROR: System error happens"); } }
        public static string cantDownloadFile { get { return GetLocalizedString("Errpr: Unable to download file: {0}!"); } }
        public static string cantDownloadProjectContent { get { return GetLocalizedString("Error: Unable to download project content"); } }
        public static string CantOpenProject { get { return GetLocalizedString("Error: Unable to open project: {0}!"); } }
        /// <summary>
        /// {0} and {1} are filled by the caller. The template adds no format specifier, so however
        /// the elapsed time looks comes from the argument's own ToString.
        /// </summary>
        public static string DataNotParsed { get { return GetLocalizedString("Error: Data not parsed! Elapsed time {0}! Error: {1}"); } }

        public static string OpenEvvirelProject
        {
            get { return GetLocalizedString("Open Evvirel Project"); }
        }

        public static string ExportScreenshotFile
        {
            get { return GetLocalizedString("Export screenshot file"); }
        }

        /// <summary>
        /// {0} is a file or project name that the caller fills. The question asks whether to
        /// replace the item with that name.
        /// </summary>
        public static string OverrideExistedProject { get { return GetLocalizedString("{0} exists in local projects folder. Override file?"); } }
        public static string sendingProgress { get { return GetLocalizedString("Sending {0}"); } }


        /// <summary>
        /// This is a plain message with no placeholders, shown before a copy to the offline folder.
        /// </summary>
        public static string synchronizeBeforeCopy { get { return GetLocalizedString("Your must synchronize project before copy it to offline folder"); } }

        public static string noSceneInProject2 { get { return GetLocalizedString("The project doesn't contain 3D scene"); } }

        /// <summary>
        /// The marker messages differ in how many placeholders they take. cantDeleteMarker needs
        /// two arguments, while cantAddMarker needs none.
        /// </summary>
        public static string cantAddCommentToMarker { get { return GetLocalizedString("Unable to add comment for marker: {0}!"); } }
        public static string cantAddMarker { get { return GetLocalizedString("Unable to add marker!"); } }
        public static string cantDeleteMarker { get { return GetLocalizedString("Unable to delete marker: {0}! Error: {1}"); } }
        public static string CantDeleteItem { get { return GetLocalizedString("Unable to delete {0}!"); } }
        public static string CantDeleteSheet { get { return GetLocalizedString("Unable to delete sheet {0}! Result: {1}"); } }

        public static string reallyDelete { get { return GetLocalizedString("Delete? Are you sure?"); } }
        /// <summary>
        /// {0} is a count; for example, 3 produces a question about 3 items. The key has no
        /// separate singular form, so a count of one uses the same sentence.
        /// </summary>
        public static string reallyDeleteGroup { get { return GetLocalizedString("Delete {0} items? Are you sure?"); } }
        public static string reallyClearCache { get { return GetLocalizedString("Clear cache? Are you sure?"); } }

        /// <summary>
        /// This is a long confirmation with no placeholders. The project it refers to comes from
        /// the surrounding dialog, not from this text.
        /// </summary>
        public static string reallyUnsubscribe { get { return GetLocalizedString("The project will be removed from your cloud gallery. You will not be able to open the project unless owner shares it with you again. Do you want to unsubscribe from this project?"); } }

        public static string cantUnsubscribe { get { return GetLocalizedString("Unable to unsubscribe from {0}!"); } }
        public static string cantClearCache { get { return GetLocalizedString("Unable to clear cache {0}!"); } }


        /// <summary>
        /// These short words are captions for the confirmation windows next to the reallyDelete and
        /// reallyOverwrite questions.
        /// </summary>
        public static string reallyDeleteWnd { get { return GetLocalizedString("Delete"); } }
        public static string reallyOverwrite { get { return GetLocalizedString("Overwrite? Are you sure?"); } }
        public static string reallyOverwriteWnd { get { return GetLocalizedString("Overwrite"); } }


        /// <summary>
        /// These are filter names for file dialogs. They are translated like any other key, and
        /// only the displayed name changes with language.
        /// </summary>
        public static string projectDlgFilterName { get { return GetLocalizedString("Evvirel project"); } }
        public static string jpgFilterName { get { return GetLocalizedString("JPG files"); } }


        public static string marker_UNKNOWN_USER_NAME { get { return GetLocalizedString("unknown"); } }
        /// <summary>
        /// This is a plain question, translated like the other keys.
        /// </summary>
        public static string marker_DELETE_QUASTION { get { return GetLocalizedString("Are you sure you want to delete selected marker?"); } }

        public static string ApplicationQuit
        {
            get { return GetLocalizedString("Are you sure you want to quit?"); }
        }

        /// <summary>
        /// The long and short forms are separate keys, so each needs its own translation.
        /// </summary>
        public static string updater_UpdateAvailable { get { return GetLocalizedString("New version of the Evvirel Viewer available for installation. Would you like to download it now?"); } }

        public static string updater_UpdateAvailableShort { get { return GetLocalizedString("New version available"); } }

        /// <summary>
        /// The three placeholders come in a fixed order: {0} and {1} identify the logged-in user
        /// and {2} names the project, going by the text. LogoutConfirmation on the next line uses
        /// only the first two.
        /// </summary>
        public static string UnloadWhileLogoutConfirmation { get { return GetLocalizedString("You are logged in as {0} ({1}). The project '{2}' will be closed!"); } }
        public static string LogoutConfirmation { get { return GetLocalizedString ("You are logged in as {0} ({1})."); } }

        /// <summary>
        /// Both screenshot messages quote {0} with escaped double quotes that are part of the
        /// template.
        /// </summary>
        public static string screenShotSaved { get { return GetLocalizedString("Screenshot \"{0}\" saved in your project"); } }
        public static string exportScreenShot { get { return GetLocalizedString("Export Screenshot"); } }

        public static string ExportScreenShotCompleted { get { return GetLocalizedString("Screenshot \"{0}\" saved"); } }
        public static string ExportAttachmentCompleted { get { return GetLocalizedString("Attachment \"{0}\" saved"); } }

        /// <summary>
        /// This composite format pattern is not localized. It formats argument {0} twice with
        /// different format strings: two-digit day, dot, two-digit month, dot, four-digit year, a
        /// space, then 24-hour hours, minutes and seconds separated by colons. Because the pattern
        /// is not translated, day comes before month in every language.
        /// </summary>
        public static string dateFormating { get { return "{0:dd.MM.yyyy} {0:HH:mm:ss}"; } }

        /// <summary>
        /// MMMM produces the full month name. .NET takes that name from the culture in effect when
        /// the pattern is formatted, not from the localization singleton.
        /// </summary>
        public static string shortDateFormating { get { return "{0:dd MMMM yyyy}"; } }

        /// <summary>
        /// HH is the two-digit 24-hour clock, so afternoon hours show as 12 to 23 with no AM or PM
        /// marker.
        /// </summary>
        public static string shortTimeFormating { get { return "{0:HH:mm}"; } }

        /// <summary>
        /// These are fixed strings and are never passed through localization.
        /// </summary>
        public static string helpVersion { get { return "4.0"; } }

        public static string tutorialVersion { get { return "3.5"; } }
        /// <summary>
        /// The first operand is a string, so each + concatenates and the int literals 4, 3 and 1
        /// are converted to text. The result is 4.3.1 rather than an arithmetic sum.
        /// </summary>
        public static string versionShort { get { return "" + 4 + "." + 3 + "." + 1; } }
        /// <summary>
        /// This returns a pattern with {0} and {1} for the caller to fill. It is not localized, so
        /// the word build inside it stays in English.
        /// </summary>
        public static string versionInfo
        {
            get
            {
                return "{0} (build {1})";
            }
        }

        /// <summary>
        /// This is an alias for versionInfo, so both return the same unformatted pattern.
        /// </summary>
        public static string version { get { return versionInfo; } }
        
        /// <summary>
        /// This is a placeholder caption for a drop-down list with nothing selected yet.
        /// </summary>
        public static string selectDropDownListItem { get { return GetLocalizedString("Select ..."); } }

        public static string resetSettingsConfirmation { get { return GetLocalizedString("{0} settings in the program will be reset to default values. Current settings will be lost. Do you want to proceed?"); } }

        /// <summary>
        /// {0,-3} left-aligns the argument in a field three characters wide and pads with spaces on
        /// the right. For example, 7 becomes 7 followed by two spaces and 42 becomes 42 followed by
        /// one, while a value longer than three characters is not cut. This keeps the label the
        /// same width while values of up to three characters change.
        /// </summary>
        public static string progressBarProjectLoading { get { return GetLocalizedString("Loading {0,-3}"); } }
        public static string progressBarProjectDownloading { get { return GetLocalizedString("Downloading model: {0} of {1}"); } }
        public static string progressBarMarkersDownloading { get { return GetLocalizedString("Downloading issues {0}"); } }

        /// <summary>
        /// This uses the same key as progressBarProjectPrepareCommit, so the two share one
        /// translation and both pad {0} to three characters.
        /// </summary>
        public static string progressBarPrepare { get { return GetLocalizedString("Preparing {0,-3}"); } }
        public static string progressBarProjectUpdate { get { return GetLocalizedString("Downloading content: {0} of {1}"); } }
        public static string progressBarProjectUpdateItems { get { return GetLocalizedString("Uploading content"); } }
        public static string progressBarProjectPrepareCommit { get { return GetLocalizedString("Preparing {0,-3}"); } }
        /// <summary>
        /// This takes two counts, for example 2 and 5, to read as a step 2 of 5 style label.
        /// progressBarProjectUpdate uses the same layout for downloads.
        /// </summary>
        public static string progressBarProjectCommit { get { return GetLocalizedString("Uploading content: {0} of {1}"); } }

        /// <summary>
        /// {0} and {1} are filled in order. The parentheses and the word revision are literal text.
        /// </summary>
        public static string ProjectTitleAndRevision { get { return GetLocalizedString("{0} (revision {1})"); } }

        public static string CantCreateIssueFromCad { get { return GetLocalizedString("You don't have enough rights to create an issue in the project {0}."); } }

        /// <summary>
        /// {0} and {1} surround the action words. Whatever the caller passes is inserted on either
        /// side of them, so a matching opening and closing pair of values fits this layout.
        /// </summary>
        public static string InstructionPositionPivots { get { return GetLocalizedString("{0}Ctrl + Drag{1} pivot point to move it along the sheet"); } }
        public static string InstructionPositionSheet { get { return GetLocalizedString("{0}Drag{1} pivot points to position the sheet"); } }

        public static string specifyDifferentPath { get { return GetLocalizedString("Specify different path"); } }
        /// <summary>
        /// The key is an identifier-like token rather than a sentence. Without a translation, the
        /// token itself is shown.
        /// </summary>
        public static string copySuffix { get { return GetLocalizedString("Copy_suffix"); } }
        public static string openLocalCopy { get { return GetLocalizedString("Open local copy"); } }
        public static string deleteLocalCopy { get { return GetLocalizedString("Delete local copy");} }
        public static string TryAgain { get { return GetLocalizedString("Try Again");} }
        public static string makeLocalAndOpen { get { return GetLocalizedString("Make local copy and open");} }

        /// <summary>
        /// These are short status labels with no placeholders, one lookup per read.
        /// </summary>
        public static string Cloud { get { return GetLocalizedString("Cloud"); } }
        public static string Offline { get { return GetLocalizedString("Offline"); } }
        public static string Local { get { return GetLocalizedString("Local"); } }
        public static string Archived { get { return GetLocalizedString("Archived"); } }
        public static string Suspended { get { return GetLocalizedString("Suspended"); } }
        public static string SharedLocation { get { return GetLocalizedString("Shared location"); } }
        public static string WasUpdated { get { return GetLocalizedString("Update available"); } }
        
        /// <summary>
        /// The \n in the key breaks the fallback text into two lines. {1} appears inside literal
        /// single quotes.
        /// </summary>
        public static string InvitationTooltip { get { return GetLocalizedString("{0} wants to share the project named\n'{1}' with you"); } }

        /// <summary>
        /// The two spaces between {0} and the word are part of the key and of the fallback text.
        /// </summary>
        public static string XDocuments { get { return GetLocalizedString("{0}  Documents"); } }
        public static string XFolders { get { return GetLocalizedString("{0}  Folders"); } }


        /// <summary>
        /// These two titles are returned as literals and are never passed to GetLocalizedString, so
        /// they stay in English whatever the language setting.
        /// </summary>
        public static string NavigationTutorialForTabletsTitle { get { return "Watch how to navigate in Evvirel before get started"; } }
        public static string NavigationTutorialTitle { get { return "Choose your Navigation mode to get started"; } }

        /// <summary>
        /// export:
        /// </summary>
        public static string ExportVideoCompleted { get { return GetLocalizedString("Video \"{0}\" saved"); } }
        /// <summary>
        /// ERROR in capitals is part of this key, unlike the mixed-case Error prefix used by
        /// several other messages.
        /// </summary>
        public static string CantExportItem { get { return GetLocalizedString("ERROR: Unable to export: {0}"); } }
        public static string CantDownloadVideo { get { return GetLocalizedString("Unable to download video: {0}"); } }

        public static string videoSaved { get { return GetLocalizedString("Video \"{0}\" saved in your project"); } }
        public static string ExportCompleteWnd { get { return GetLocalizedString("Save"); } }

        public static string multiChangesApplied { get { return GetLocalizedString("All changes have been applied to {0} selected issues"); } }
        /// <summary>
        /// This takes {0} for the number applied and {1} for the number selected. For example, 4
        /// and 5 give a sentence saying changes applied to 4 out of 5.
        /// </summary>
        public static string multiChangesAppliedPartially { get { return GetLocalizedString("All changes have been applied to {0} out of {1} selected issues"); } }
        /// <summary>
        /// This has the same key text as NoMatchesFound further down, so both return the same
        /// translation.
        /// </summary>
        public static string noMatchesMessage { get { return GetLocalizedString("No Matches Found");} }

        public static string nobodyInvitedMessage { get { return GetLocalizedString("Nobody is invited to this project");} }
        public static string everyoneOfflineMessage { get { return GetLocalizedString("Other project team members are offline");} }
        public static string noConnectionToServiceMessage { get { return GetLocalizedString("Unable to reach camera share service, please check internet connection");} }

        /// <summary>
        /// {0} and {1} are placed side by side with a single space between them, so a caller can
        /// pass two parts of a name.
        /// </summary>
        public static string CollaborationRequestTojoin { get { return GetLocalizedString("{0} {1} invites you to follow his camera. Would you like to join?");} }
        public static string CollaborationRequestCameraControll { get { return GetLocalizedString("{0} {1} requests camera control");} }

        public static string CollaborationSwitchToAnotherSession { get { return GetLocalizedString("Are you sure you want to switch to another session?");} }

        public static string OnlineUserCount { get { return GetLocalizedString("{0} online");} }
        /// <summary>
        /// This is a plain confirmation question with no placeholders.
        /// </summary>
        public static string BreakProgress { get { return GetLocalizedString("Are you sure you want to cancel current operation?");} }

        public static string ErrorWhileLoadingSheets
        {
            get { return GetLocalizedString("Error happened while opening sheet."); }
        }

        public static string ConnectionRights
        {
            // This is returned as a literal with embedded line breaks and is not localized, so
            // this notice reads the same in every language.
            get { return "3D input device development tools and related\ntechnology are provided under license from 3Dconnexion.\n© 3Dconnexion 1992 - 2016. All rights reserved"; }
        }

        /// <summary>
        /// {0} is inserted inside literal single quotes. The next property is the same kind of
        /// message with no placeholder.
        /// </summary>
        public static string WrongCloudServer { get { return GetLocalizedString("Error: Server '{0}' is not a valid Evvirel server or is unreachable at the moment"); } }
        public static string EvvirelServerIsDown { get { return GetLocalizedString("Evvirel server is unreachable at the moment"); } }

        public static string AccessDeniedConvert { get { return GetLocalizedString("You have no rights to convert this project"); } }

        public static string No_VR_Rights { get { return GetLocalizedString("You must have a valid license in order to use Oculus Rift with Evvirel. Please visit our online store for more information."); } }
        public static string VR_DisabledOffline { get { return GetLocalizedString("Can't validate your license while in offline. Oculus Rfit won't be launched."); } }
        public static string RestartToActivateVR { get { return GetLocalizedString("Oculus Rift module is currently turned off. Please restart Evvirel for use with Oculus."); } }

        public static string YouDdontHaveAValidEvvirelLicense { get { return GetLocalizedString("You don't have a valid Evvirel license."); } }

        public static string NoEditCloudProjectIfOffline { get { return GetLocalizedString("Can't launch editor on a cloud or shared location project while offline"); } }

        /// <summary>
        /// These are fixed long sentences with no placeholders. The caller shows them as returned.
        /// </summary>
        public static string ErrorProjectIsLocked { get { return GetLocalizedString("Cannot perform the operation because the project is locked by another Evvirel component. Please make sure no other Evvirel component is running before you proceed."); } }
        public static string ErrorEditorIsBusy { get { return GetLocalizedString("Cannot launch the Evvirel Editor because it is busy by another Evvirel component. Please make sure no other Evvirel component is running before you proceed."); } }

        /// <summary>
        /// This carries {0}, unlike ProjectExportToEXE, which is a plain word.
        /// </summary>
        public static string Exporting { get { return GetLocalizedString("Exporting {0}"); } }

        public static string Loading { get { return GetLocalizedString("loading..."); } }
        public static string LoadingViewPoints { get { return GetLocalizedString("Loading Viewpoints. Please wait..."); } }

        public static string YouDontHaveAnyProjects { get { return GetLocalizedString("You don't have any projects"); } }
        public static string YouDontHaveAnyInvitations { get { return GetLocalizedString("You don't have any invitations"); } }
        /// <summary>
        /// Each of these empty-state messages takes one argument, {0}, inside literal single
        /// quotes. Passing no argument when formatting would fail.
        /// </summary>
        public static string YouDontHaveAnySheets { get { return GetLocalizedString("The project '{0}' doesn't contain any sheets"); } }
        public static string YouDontHaveAnyScreenshots { get { return GetLocalizedString("The project '{0}' doesn't contain any screenshots"); } }
        public static string YouDontHaveAnyVideotracks { get { return GetLocalizedString("The project '{0}' doesn't contain any videotracks"); } }
        public static string YouDontHaveAnyDocuments { get { return GetLocalizedString("The project '{0}' doesn't contain any documents"); } }
        public static string YouDontHaveAnyAttachments { get { return GetLocalizedString("The project '{0}' doesn't contain any attachments"); } }
        public static string YouDontHaveAnyViewPoints { get { return GetLocalizedString("The project '{0}' doesn't contain any viewpoints"); } }
        public static string YouDontHaveAnyRevisions { get { return GetLocalizedString("The project '{0}' doesn't contain any revisions"); } }

        public static string NoMatchesFound { get { return GetLocalizedString("No Matches Found"); } }
        public static string NoMatchesFoundForSheets { get { return GetLocalizedString("There are no sheets that match selected filters."); } }

        /// <summary>
        /// These are counter templates. For example, filling 3 and 10 yields 3 of 10, and the
        /// filtered variant only appends a fixed suffix in parentheses.
        /// </summary>
        public static string NumberOf { get { return GetLocalizedString("{0} of {1}"); } }
        public static string NumberOfFilteredItems { get { return GetLocalizedString("{0} of {1} (filtered)"); } }

        public static string YouDontSelectAnyScreenshot { get { return GetLocalizedString("You don't select any screenshot"); } }
        public static string YouDontSelectAnyAttachment { get { return GetLocalizedString("You don't select any attachment"); } }

        /// <summary>
        /// {0} is a count of elements and {1} a result value, both filled by the caller.
        /// </summary>
        public static string ErrorWhileBatchDeleting { get { return GetLocalizedString("Unable to delete {0} elements! Result: {1}"); } }

        public static string DefaultViewpointTitle { get { return GetLocalizedString("Viewpoint"); } }
        /// <summary>
        /// Each of these viewpoint errors quotes {0} in single quotes, except the batch-delete
        /// form, which takes a count.
        /// </summary>
        public static string ErrorWhileAddingViepoint { get { return GetLocalizedString("ERROR: Can't add viewpoint '{0}'."); } }
        public static string ErrorWhileDeletingViepoint { get { return GetLocalizedString("ERROR: Can't delete viewpoint '{0}'."); } }
        public static string ErrorWhileDeletingViepoints { get { return GetLocalizedString("ERROR: Can't delete {0} viewpoints."); } }
        public static string ErrorWhileChangingViepoint { get { return GetLocalizedString("ERROR: Can't change viewpoint '{0}'."); } }
        public static string ErrorWhileSettingHomeViepoint { get { return GetLocalizedString("ERROR: Can't set home viewpoint '{0}'."); } }
        public static string ViewPointSaved { get { return GetLocalizedString("Viewpoint saved as \"{0}\""); } }

        /// <summary>
        /// These lower-case fragments have no subject of their own. The text the caller places
        /// before them completes the sentence.
        /// </summary>
        public static string RequestingControl { get { return GetLocalizedString("requesting control"); } }
        public static string IsOnline { get { return GetLocalizedString("is online"); } }
        public static string StartedNewSession { get { return GetLocalizedString("started new session"); } }
        public static string QuitTheSession { get { return GetLocalizedString("quit the session"); } }

        /// <summary>
        /// These come in singular and plural pairs, and each keeps its trailing colon as part of
        /// the key.
        /// </summary>
        public static string AddedWatcher { get { return GetLocalizedString("Added watcher:"); } }
        public static string AddedWatchers { get { return GetLocalizedString("Added watchers:"); } }
        public static string AddedTag { get { return GetLocalizedString("Added tag:"); } }
        public static string AddedTags { get { return GetLocalizedString("Added tags:"); } }
        public static string RemovedTag { get { return GetLocalizedString("Removed tag:"); } }
        public static string RemovedTags { get { return GetLocalizedString("Removed tags:"); } }

        /// <summary>
        /// Each "from-to" message takes the old value as {0} and the new value as {1}. The
        /// single-value forms take only {0}.
        /// </summary>
        public static string ChangedStatusFromTo { get { return GetLocalizedString("Changed status from {0} to {1}"); } }
        public static string ChangedTitle { get { return GetLocalizedString("Changed title"); } }
        public static string ChangedAssigneeTo { get { return GetLocalizedString("Changed assignee to {0}"); } }
        public static string ChangedReporterTo { get { return GetLocalizedString("Changed reporter to {0}"); } }
        public static string ChangedDeadlineFromTo { get { return GetLocalizedString("Changed deadline from {0} to {1}"); } }
        public static string ChangedVisibilityTo { get { return GetLocalizedString("Changed visibility to {0}"); } }

        public static string Public { get { return GetLocalizedString("Public"); } }
        public static string Private { get { return GetLocalizedString("Private"); } }

        public static string StartWatchingThisIssue { get { return GetLocalizedString("Started watching this issue"); } }
        public static string QuitWatchingThisIssue { get { return GetLocalizedString("Quit watching this issue"); } }
        public static string None { get { return GetLocalizedString("None"); } }
        public static string RemovedFromWatchers { get { return GetLocalizedString("Removed from watchers:"); } }

        public static string ThereAreNoIssues { get { return GetLocalizedString("There are no issues"); } }
        /// <summary>
        /// {0} comes before the noun and no plural handling happens in this class. A translation
        /// has to make one template read correctly for any count.
        /// </summary>
        public static string Issues { get { return GetLocalizedString("{0} Issues"); } }
        public static string SelectedOf { get { return GetLocalizedString("Selected {0} of {1}"); } }
        public static string DeleteIssues { get { return GetLocalizedString("Delete {0} issue(s)?"); } }
        public static string DeleteDocuments { get { return GetLocalizedString("Delete {0} document(s)?"); } }
        public static string Followers { get { return GetLocalizedString("{0} Followers"); } }
        /// <summary>
        /// The literal # before {0} means the caller supplies only the number.
        /// </summary>
        public static string SheetsWhereIssueCanBeSeen { get { return GetLocalizedString("Sheets where issue #{0} can be seen"); } }
        public static string MessageOffline { get { return GetLocalizedString("Will be delivered when online"); } }
        public static string MessageDelivering { get { return GetLocalizedString("Delivering..."); } }
        public static string MessageNoScreenshot { get { return GetLocalizedString("Selected issue doesn't have a screenshot"); } }

        public static string MarkupCreated { get { return GetLocalizedString("Markup created"); } }
        public static string MarkupChanged { get { return GetLocalizedString("Markup changed"); } }

        /// <summary>
        /// These four read their keys from the static fields further down instead of from literals.
        /// The fields are read on every call, so a reassigned field changes the key that is looked
        /// up.
        /// </summary>
        public static string AscendingSort { get { return GetLocalizedString(AscendingSortKey); } }
        public static string DescendingSort { get { return GetLocalizedString(DescendingSortKey); } }
        public static string NotificationFirstSort { get { return GetLocalizedString(NotificationFirstSortKey); } }
        public static string IgnoreNotificationsSort { get { return GetLocalizedString(IgnoreNotificationsSortKey); } }

        /// <summary>
        /// Long member names still hold ordinary lookups; only the literal string matters.
        /// </summary>
        public static string issueTrackerCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject
        {
            get { return GetLocalizedString("Issue Tracker cannot be opened while you are not logged in or in the demo project"); }
        }

        public static string attachmentsCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject
        {
            get { return GetLocalizedString("Attachments cannot be opened while you are not logged in or in the demo project"); }
        }

        public static string issuesAreLockedByAnotherProgram
        {
            get { return GetLocalizedString("Issues are locked by another program"); }
        }

        /// <summary>
        /// The member name spells out the message, but only the shorter literal sentence is passed
        /// as the key.
        /// </summary>
        public static string theCollisionsForThisProjectWereTurnedOffInTheEditorForOptimizationPurposesSoItIsNotPossibleToMeasureAnyDistance
        {
            get { return GetLocalizedString("The collisions for this project were turned off in the Editor for optimization purposes, so it is not possible to measure any distance."); }
        }

        public static string noIssuesInProject
        {
            get { return GetLocalizedString("Currently there are no issues in this project."); }
        }

        public static string createFirstIssue
        {
            get { return GetLocalizedString("Create your first issue to start the collaboration."); }
        }

        public static string press_2D_or_3D
        {
            get { return GetLocalizedString("Press 2D or 3D button on top to view the project."); }
        }

        /// <summary>
        /// {0:0.00} formats a number with exactly two decimals, for example 2.5 becomes 2.50 and
        /// 1.234 becomes 1.23. The decimal separator follows the current culture.
        /// </summary>
        public static string AttachmentTextSizeIsLimited { get { return GetLocalizedString("Attachment textSize is limited to {0:0.00} Mb"); } }

        /// <summary>
        /// These three literal labels are not passed through localization, so they appear in
        /// English.
        /// </summary>
        public static string ImportAndSync { get { return "Import and Sync"; } }

        public static string Share { get { return "Share"; } }

        public static string Visuals { get { return "Visuals"; } }
        public static string CreateProjectWindowTitle { get { return GetLocalizedString("New project"); } }
        public static string UploadToCloudWindowTitle { get { return GetLocalizedString("Publish project"); } }
        
        public static string TitleSettings { get { return GetLocalizedString("Settings"); } }

        public static string CreateTitle { get{ return GetLocalizedString("Create"); } }
        public static string UploadOnTheCloudTitle { get{ return GetLocalizedString("Upload"); } }

        public static string ProgressTitleUpdateFile { get { return GetLocalizedString("Update file {0}"); } }
        public static string ProgressTitleImportNewFile { get { return GetLocalizedString("Import new file {0}"); } }

        public static string Title { get { return GetLocalizedString("Title"); } }
        public static string Owner { get { return GetLocalizedString("Owner"); } }
        public static string Thumbnail { get { return GetLocalizedString("Thumbnail"); } }

        public static string Invite { get { return GetLocalizedString("Invite"); } }

        public static string CanEdit { get { return GetLocalizedString("Can edit"); } }
        public static string CanView { get { return GetLocalizedString("Can view"); } }

        /// <summary>
        /// These two take a count, and the second also takes a total. For example, 2 and 5 read as
        /// 2 of 5 members.
        /// </summary>
        public static string Members { get { return GetLocalizedString("{0} members"); } }
        public static string MembersOf { get { return GetLocalizedString("{0} of {1} members"); } }

        public static string ThePersonCanViewProjectAndPlaceMarkers { get { return GetLocalizedString("The person can view the project and create new issues"); } }
        public static string ThePersonCanEditProjectAndPlaceMarkers { get { return GetLocalizedString("The person can modify the project, administrate issues\nand invite new users"); } }

        public static string FailedToGetUserLicenseTeam { get { return GetLocalizedString("Failed to get user license team {0}"); } }

        public static string DirectoryIsNotANetworkPath { get { return GetLocalizedString("Directory '{0}' is not a network path"); } }
        public static string CantCreateNewProject { get { return GetLocalizedString("Can't create new project"); } }
        /// <summary>
        /// The leading space is part of the key, so the text can follow a number directly; for
        /// example, 3 joined with it reads as 3 changes applied.
        /// </summary>
        public static string ChangesApplied { get { return GetLocalizedString(" changes applied");} }
        /// <summary>
        /// The text starts and ends with spaces, so it can sit between a preceding value and an
        /// appended error text.
        /// </summary>
        public static string ChangesFailedWithError { get { return GetLocalizedString(" changes failed with error: ");} }
        public static string WrongImageType { get { return GetLocalizedString("Error: Wrong image type'{0}'.\nSelect *.jpg or *.png");} }

        public static string ChangeWorkingFolder
        {
            get { return GetLocalizedString("Moving projects to the new working folder...");}
        }

        public static string DorviLinNotActive { get { return GetLocalizedString("Can't change working folder: DorviLin is not active.");} }

        public static string PathNotValid { get { return GetLocalizedString("Specified path is not valid!");} }
        public static string PathNotEmpty { get { return GetLocalizedString("The target folder is not empty! Please specify a path to an empty folder.");} }
        /// <summary>
        /// The 120 here is only part of the message. No path length is checked in this class.
        /// </summary>
        public static string PathVeryLong { get { return GetLocalizedString("Specified path is too long! The number of characters in the path must not exceed 120.");} }
        public static string PathIsRoot { get { return GetLocalizedString("Please specify a folder to store your working folder!");} }
        public static string PathIncludePreviousPath { get { return GetLocalizedString("The old working folder cannot be a parent folder of the new working folder!");} }
        public static string PathIsNetworkPath { get { return GetLocalizedString("Working folder can't be stored in a network location");} }

        public static string EvvirelComponetsActive { get { return GetLocalizedString("One of Evvirel components is busy. Make sure export to Evvirel is not running at the moment.");} }

        /// <summary>
        /// The two spaces before {0} are part of the key.
        /// </summary>
        public static string ApplyQualitySettings { get { return GetLocalizedString("Apply quality settings?  {0}");} }

        /// <summary>
        /// Translates one key by asking the LocalizationImpl singleton for it. When that instance
        /// tests false, the key comes back unchanged, so each key reads as usable English on its
        /// own. Every localized property above goes through here, and placeholders are filled by
        /// callers only after this returns.
        /// </summary>
        public static string GetLocalizedString(string key)
        {
            // The instance is fetched on each call rather than stored. A singleton that becomes
            // available later is picked up by the next property read.
            LocalizationImpl localization = Singleton<LocalizationImpl>.Instance;

            // The ! is applied to a LocalizationImpl reference, which compiles only if that type
            // or a base type defines operator ! or an implicit conversion to bool; that operator
            // decides when the fallback is taken. In the fallback branch, a null key comes back as
            // null.
            return !localization ? key : localization.Localize(key);
        }

        /// <summary>
        /// This is a public static field rather than a const, so code can assign it at run time.
        /// InviteLicenseOverflow reads it on every call, so a new value takes effect on the next
        /// read. The value is a key, not English text.
        /// </summary>
        public static string TeamInviteLicenseOverflowKey = "TeamInviteLicenseOverflow2";

        /// <summary>
        /// These keys are plain strings and are not translated here. Passing one to
        /// GetLocalizedString returns its translation, or the key itself as fallback.
        /// </summary>
        public static string TagsFilterKey = "Tags";
        public static string OverlayFilterKey = "By Overlay";
        public static string HasOverlayKey = "Has Overlay";
        public static string NoOverlayKey = "No Overlay";
        /// <summary>
        /// AscendingSort and the other three sort properties above read these four fields on each
        /// call.
        /// </summary>
        public static string AscendingSortKey = "Ascending";
        public static string DescendingSortKey = "Descending";
        public static string NotificationFirstSortKey = "Notification First";
        public static string IgnoreNotificationsSortKey = "Ignore Notifications";

        /// <summary>
        /// Maps identifiers to English labels that are never passed through GetLocalizedString
        /// here. The collection initializer calls Add for each pair during type initialization, so
        /// a duplicate key would throw and make every member of UserText raise
        /// TypeInitializationException. The dictionary is public and mutable. Indexing it with a
        /// missing identifier throws KeyNotFoundException, while TryGetValue does not.
        /// </summary>
        public static Dictionary<string, string> dict = new Dictionary<string, string>
        {
            { "settings_menu",              "Settings" },
            { "settings_revert",            "Revert to Default Settings" },
            { "settings_tab_navigation",    "Navigation" },
            { "settings_tab_graphics",      "Graphics" },
            { "settings_tab_camera",        "Camera" },

            { "navigation_mode_game",       "Game" },
            { "navigation_mode_revit",      "Revit" },
            { "navigation_mode_sketchup",   "SketchUp" },
            { "navigation_mode_hybrid",     "Hybrid" },

            { "mouse_inertia",              "Mouse inertia" },
            { "mouse_sensivity",            "Mouse sensivity" },
            { "keyboard_sensivity",         "Keyboard sensivity" },
            { "inverse_mouse",              "inverse Mouse" },
        };
    }
}
