/*
 * Holds plain data about project revisions and project headers, with a few lookups built on them.
 * BelbevikProjectInfo records preview links, an expiry time 120 minutes after creation and the
 * current user's token. GetAccessLevel asks BelbevikProject.GetHeader for a header and returns its
 * access level on Success, or UserHelper.NoAccessValue otherwise. ProjectTime takes the sync date
 * from a project's params and can stamp it onto the project file as its last write time.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;    // Regex for project name parsing

using ralveto;
using ralveto.db;

using vim;                               // Settings
using amazon.lib.db;

using ICSharpCode.SharpZipLib.Zip;       // for creation of zip archives
using ICSharpCode.SharpZipLib.Core;
using Env = System.Environment;

#pragma warning disable 162

namespace amazon.lib
{
    /// <summary>
    /// Structure to describe the author of revision
    /// </summary>
    public class Author
    {
        public string fullName;
        public int id;
    }

    public class ProjectRevision
    {
        /// <summary>
        /// Starts at -1 until a revision number is assigned.
        /// </summary>
        public int number = -1;
        public Author author = new Author();
        public long size;
        public DateTime date;
        /// <summary>
        /// Sent (4.1) via Storage.db but never used.
        /// </summary>
        public string description;
        public RevisionDesc desc;
        public RevisionDesc4 desc4;

        public long RevisionSize
        {
            // Uses desc.size when it is positive, otherwise two thirds of size. Multiplication
            // comes before division on a long, so size 10 gives 20 / 3 = 6.
            get { return desc.size > 0 ? desc.size : 2 * size / 3; }
        }
    }

    public class BelbevikProjectInfo
    {
        /// <summary>
        /// Added to DateTime.Now in the constructor to set Expired.
        /// </summary>
        internal const int lifeTimeMinutes = 120;

        #region fields

        public string PreviewLink { get; private set; }
        public string SmallPreviewLink { get; private set; }
        public DateTime Expired { get; private set; }
        public string UserToken { get; private set; }
        public string creator;
        public string bucketName;
        public string Name;
        public ProjectAccess accessLevel;
        public string localStorage;
        public int license_id;
        public UserInfo.UserRole license_role; // how this user got this license
        public int viewpoint = -1; // default or  last viewpoint
        public int memberLicenseId = -1;
        public ProjectRevision revision = new ProjectRevision();
        public List<ProjectRevision> revisions;
        public bool suspended;
        public bool archived;
        #endregion

        #region constructors
        public BelbevikProjectInfo(string preview, string smallPreview)
        {
            PreviewLink = preview;
            SmallPreviewLink = smallPreview;
            Expired = DateTime.Now.AddMinutes(lifeTimeMinutes);
            // Stays null when no user is current.
            UserToken = UserInfo.CurrentUser == null ? null : UserInfo.CurrentUser.Token;
        }
        #endregion

        public static ProjectAccess GetAccessLevel(ProjectReference reference)
        {
            BelbevikProjectInfo info;
            // info is read only on Success; any other result gives the no-access value.
            return BelbevikProject.GetHeader(reference, out info).res == Result.Success
                ? info.accessLevel 
                : UserHelper.NoAccessValue;
        }

        public static ProjectAccess GetAccessLevel(ProjectReference reference, out bool suspended, out bool archived)
        {
            // Both flags are set to false first, so they are defined even when the header lookup
            // fails.
            suspended = archived = false;
            BelbevikProjectInfo info;
            if (BelbevikProject.GetHeader(reference, out info).res == Result.Success)
            {
                suspended = info.suspended;
                archived = info.archived;
                return info.accessLevel;
            }
            else
                return UserHelper.NoAccessValue;
        }

        public SPermissions Permisions;
    }

    internal class ProjectTime
    {
        public string fileName;
        public DateTime date;
        /// <summary>
        /// Changes the timestamp only if the file exists; Refresh reloads the cached FileInfo state
        /// afterwards.
        /// </summary>
        public void Update()
        {
            FileInfo fileInfo = new FileInfo(fileName);
            if (fileInfo.Exists)
            {
                fileInfo.LastWriteTime = date;
                fileInfo.Refresh();
            }
        }

        /// <summary>
        /// Returns null when project is null, its Params is null, or syncDate does not parse as a
        /// date.
        /// </summary>
        internal static ProjectTime Get(BelbevikProject project)
        {
            if (project == null)
                return null;

            var projParam = project.Params;
            DateTime date;
            if (projParam != null && DateTime.TryParse(projParam.syncDate, out date))
            {
                return new ProjectTime { fileName = project.ProjectPath, date = date };
            }
            return null;
        }
    }
}
