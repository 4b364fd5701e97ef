/*
 * Turns a Result code into text for the user. Each listed code maps to a fixed message, and most
 * of these messages go through UserText.GetLocalizedString. Two codes fill placeholders from the
 * caller's extra arguments. A code with no case falls through to a sign test: a negative code gets
 * a generic error label, and a zero or positive code gets an empty string.
 */
using amazon.lib;

namespace aux
{
    public static class NetworkHelper
    {
        /// <summary>
        /// Extension method on Result. Only the AWSError_Unreachable and NetSrvError_Authentication
        /// cases read the params array; every other code ignores it.
        /// </summary>
        public static string ToMessage( this Result code, params object[] paramerters )
        {
            switch ( code )
            {

                // Security
                case Result.NetSrvError_UserNotConfirmed:
                    return UserText.GetLocalizedString( "Error: You have not confirmed your registration!\nPlease check your mailbox for the activation letter." );
                case Result.NetSrvError_NoViewerLicense:
                    return UserText.GetLocalizedString( "Warning: The project was created in a newer version of Evvirel and can't be opened here.\nPlease update to the latest version in order to open it" );
                case Result.NetSrvError_CompanyLicenseExpired:
                    return UserText.GetLocalizedString( "Error: Failed to upload new project to the cloud. Your team's license is expired." );
                case Result.NetSrvError_NoAvaliableSlots:
                    return UserText.GetLocalizedString( "Error: Failed to upload new project to the cloud. Your license is suspended because the limit of collaborators or projects is exceeded." );

                // Network
                case Result.AWSError_Unreachable:
                    // Localization runs before formatting, so a translated template must keep the
                    // same placeholders. This template uses {0}, {1} and {2}, so the caller must
                    // pass at least three values. With only two values, string.Format throws a
                    // FormatException because index 2 has no argument.
                    string awsError = UserText.GetLocalizedString( "The project '{0} cannot be opened because its location is unreachable at the moment: '{1}'\n{2}" );
                    // The params array binds to the object[] overload of string.Format, so its
                    // elements fill the placeholders in order.
                    return string.Format( awsError, paramerters );
                case Result.NetSrvWarning_WrongAgent:
                    return UserText.GetLocalizedString( "Warning: The project you are trying to open is located on another cloud storage!" );
                case Result.NetSrvError_EntityTooLarge:
                    // Returned without localization, so this text reads the same in every
                    // language, as does the missing-marker text below.
                    return "Error: <Request Entity Too Large>";
                case Result.NetSrvError_UploadScene:
                    return UserText.GetLocalizedString( "Warning: The project that you are trying to open doesn't allow opening in Editor.\nYou can open it only in Evvirel Viewer.\n\nIf you need to open the model in the Editor, you should ask its owner to go to \"Optimizations\", uncheck the option \"Upload scene only for the Viewer\" and sync the project." );
                case Result.NetSrvWarning_NoConnection:
                    return UserText.GetLocalizedString( "Warning: Unable to connect to the Internet.\nCheck the network connection and try again." );

                // Server
                case Result.NetSrvWarning_TooLarge:
                    return UserText.GetLocalizedString( "Error: Out of memory. The project is too big." );
                case Result.NetSrvWarning_NotSynchronized:
                    return UserText.GetLocalizedString( "Warning: Your have changed project in Evvirel Editor. Synchronize it in Editor before open in Evvirel Viewer." );
                case Result.NetSrv_NoMarkers:
                    return "Warning: <Marker not found>";

                // General
                case Result.NetSrvError_NoObjects:
                    return UserText.GetLocalizedString( "Error: Required object not found on server" );
                case Result.NetSrvError_NoStorageSpace:
                    return UserText.GetLocalizedString( "Error: There is not enough free space on your workspace!\nPlease delete some of your old projects from the cloud prior to uploading new ones." );
                case Result.NetSrvWarning_InMaintenance:
                    return UserText.GetLocalizedString( "Server is down!" );
                case Result.NetSrvWarning_WrongVersion:
                    return UserText.GetLocalizedString( "Warning: Wrong version. You must install the new version." );
                case Result.NetSrvError_Database:
                    return UserText.GetLocalizedString( "Error: Internal database error. Please try again later." );
                case Result.NetSrvError_Protocol:
                    return UserText.GetLocalizedString( "Error: Unexpected error. Wrong parameters." );
                case Result.NetSrvWarning_SceneBusy:
                    return UserText.GetLocalizedString( "Error: Project locked. Try again later" );
                case Result.NetSrvError_NeedReAuth:
                    return UserText.GetLocalizedString( "Error: Identification Failure. Relogin needed." );
                case Result.NetSrvError_Credentials:
                    return UserText.GetLocalizedString( "Error: Authentification Failure. Login or password incorrect" );
                case Result.NetSrvError_Connection:
                    return UserText.GetLocalizedString( "Error: Internet connection failure" );
                case Result.NetSrvError_Rights:
                    return UserText.GetLocalizedString( "Warning: You have no permissions to access this project" );
                case Result.NetSrvError_Internal:
                    return UserText.GetLocalizedString( "Error: ServerError. Try again later." );
                case Result.NetSrvError_Authentication:
                    // The template has the single placeholder {0}, so the first argument fills it
                    // and any extra arguments are ignored. Passing no arguments makes
                    // string.Format throw a FormatException.
                    string net_srv_error = UserText.GetLocalizedString( "Error: {0}\nPlease contact your system administrator." );
                    return string.Format( net_srv_error, paramerters );
                case Result.NetSrvWarning_SceneDeleted:
                    return UserText.GetLocalizedString( "Warning: The project you are trying to open was deleted from the cloud!" );
                case Result.NetSrvWarning_ProjectAlreadyExists:
                    return UserText.GetLocalizedString( "Warning: Remote project already exist" );

                // An unmatched code leaves the switch instead of returning, so only the sign test
                // below decides its text.
                default:
                    break;
            }
            // The comparison compiles because the literal 0 converts to any enum type. For
            // example, an unlisted code with value -5 becomes the UserText.Error label, a space,
            // and ToString's text, which is the member name, or "-5" if no member has that value.
            if ( code < 0 )
            {
                // The outer "{0} {1}" pattern itself is not localized; only whatever
                // UserText.Error holds is used as-is.
                return string.Format( "{0} {1}", UserText.Error, code.ToString() );
            }
            else
                return string.Empty;
        }
    }
}
