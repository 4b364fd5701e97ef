using System.Collections.Concurrent;

using LitJson;
using ralveto.scene;

using Amazon.S3;
using Amazon.S3.Transfer;
using Amazon.S3.Model;

using static amazon.lib.S3Sample;
using ICSharpCode.SharpZipLib.Zip;
using vim;

namespace amazon.lib
{
    public struct RevisionDesc4 {
        public string productVersion;
    }
    public struct RevisionDesc
    {
        /// <summary>
        /// Each revision counter pairs with the CRC of the same file group below.
        /// </summary>
        public int vimedRevision;    // .vimed (camera position in the thumbnail)
        public int viewerRevision;   // .vmf
        public int skyRevision;      // sky.*
        public int watermarkRevision;    // position.png
        public int settingsRevision;    // settings.*
        public string projectVersion;
        public string description;

        public string camPos;

        public long vimedCRC;    // .vimed (camera position in the thumbnail)
        public long skyCRC;      // sky.*
        public long watermarkCRC;      // position.png
        public long settingsCRC;      // settings.*
                
        public long size;

        public string userComment;
    }

    public enum SyncOperation
    {
        /// <summary>
        /// Checkout is pinned to 0; the later members number on from it in order, so inserting one
        /// shifts them all.
        /// </summary>
        Checkout = 0,

        PrepareUpdate,
        Update,

        PrepareCommit,
        Commit,

        UpdateItems,
        PutViewpoints,
        UpdateDB,
    }

    public enum UpdateMode
    {
        Default,                // download to default, and update index on success
        Checkout,               // download with lock
        /// <summary>
        /// Downloads like Default but is not tied to the current user and project pair.
        /// </summary>
        Revert,                 // download to default ( same as default, but irrelevant to the present pair of username-projectname)
        Replace,                // replace the current local file with a newly downloaded version
        ReplaceLocalCopy,
        RevertToRevision,
        SyncTimestamp,          // update, then stamp the sync date
        ConflictUseMine,
        ConflictUseYours,

        Normal = Default,
    }

}
