using System;
using System.Collections.Generic;
using SQLite;
using ralveto;
using vim;

namespace amazon.lib
{
    // Helpers of the v4 commit, upload and update paths (BelbevikProject.RightsCheckAndUploadQueue, .CommitV4, .UpdateV4AndRequestContent).

    internal static class Config
    {
        public const string DOCS_SUBDIR = "docs";
        public const string AUDIO_SUBDIR = "audio";
    }

    internal static class Website
    {
        /// <summary>Folder of the projects' files on the storage.</summary>
        public const string URL_PROJECTS = "projects";
    }

    internal static class BelbevikConst
    {
        /// <summary>Time given to a 3.19 scene that is older than any stored scene.</summary>
        public const long TIME_BEFORE_3_19 = 0;
    }

    internal static class Vars
    {
        public static int SqlNonQuery(SQLiteConnection db, string sql)
        {
            return db.Execute(sql);
        }
    }

    internal static class Filesys
    {
        /// <summary>
        /// Registers the location under its cloud path (CloudContent, keyed by the path's
        /// fingerprint) and marks it as existing in the cloud.
        /// </summary>
        public static void LocationSetCloudPath(SQLiteConnection db, ref ItemLocation loc, string cloudPath, long cloudFingerprint)
        {
            loc.cloud_flags |= (int)ItemLocation.Flags.CLOUD_EXIST;
            var clLocation = new ItemLocation {
                file_name = cloudPath,
                cloud_flags = loc.cloud_flags,
                cloud_hash = loc.cloud_hash,
                cloud_size = loc.cloud_size,
                hash = loc.hash,
                size = loc.size
            };
            var row = db.Table<ralveto.db.CloudContent>().Where(r => r.hash == cloudFingerprint).FirstOrDefault();
            if (row == null)
            {
                db.Insert(new ralveto.db.CloudContent { hash = cloudFingerprint, location = ItemLocation.SerializeToBytes(clLocation) });
            }
            else
            {
                row.location = ItemLocation.SerializeToBytes(clLocation);
                db.Update(row);
            }
        }
    }

    internal static class Project_V4_Intergaiton
    {
        /// <summary>
        /// Before an upload the content's location takes the size it has in the cloud and is
        /// registered under its cloud path.
        /// </summary>
        public static void TransactUpdateObject(SQLiteConnection db, Project.IContent content, int index,
            long cloudFingerprint, string cloudPath, long cloudSize)
        {
            var loc = content.GetLocation(index);
            if (loc == null)
                return;
            loc.cloud_size = cloudSize;
            Filesys.LocationSetCloudPath(db, ref loc, cloudPath, cloudFingerprint);
            content.UpdateLocation(index, loc);
        }
    }

    internal enum CadState
    {
        Ok,
        MissingInCache,
        ModifiedInCache,
        ErrorCached,
        ErrorWrongVersion,
    }

    internal static class Project_Editor
    {
        /// <summary>State of a CAD document's file in the local cache against its stored location.</summary>
        public static CadState CheckCadState(Project.Cad cad)
        {
            var body = cad == null ? null : cad.Body;
            if (body == null || body.GetLocation(0) == null)
                return CadState.ErrorCached;
            if (!body.IsLocalExistByIndex(0))
                return CadState.MissingInCache;
            var loc = body.GetLocation(0);
            if (loc.hash != 0 && vim.Hash.file(0, body.FullLocalPathByIndex(0)) != loc.hash)
                return CadState.ModifiedInCache;
            return CadState.Ok;
        }
    }

    internal static class CadExtensions
    {
        /// <summary>
        /// The CAD document's head content for the view: for the designer its CAD file when it has
        /// one, for the viewer its body; null when there is none.
        /// </summary>
        public static Project.IContent headRev(this Project.Cad cad, BelbevikProject.ViewType view)
        {
            var body = cad.Body;
            if (body == null || body.Pathes() == 0)
                return null;
            if (view == BelbevikProject.ViewType.DESIGNER && body.IsEmpty(0))
                return null;
            return body;
        }
    }

    /// <summary>An audio file or a document of a project, with its location.</summary>
    internal class MediaLocation
    {
        public ItemLocation location;

        public ItemLocation getLocation()
        {
            return location;
        }
    }

    internal class MultimediaItem
    {
        public Project.IContent img;
        public bool isThumb;

        public Project.IContent Content()
        {
            return img;
        }
    }

    /// <summary>
    /// Images, panoramas, uds and the document of a project, read for the v4 commit. The version
    /// 4 database of this program keeps the project's thumbnail and the sky's panorama (where the
    /// conversion of an older project puts its .sky/panorama) among them; it has no uds or
    /// document tables, so those sets stay empty.
    /// </summary>
    internal class MultimediaBuilder
    {
        public readonly List<MultimediaItem> gfxImages = new List<MultimediaItem>();
        public readonly List<MultimediaItem> gfxPanoImages = new List<MultimediaItem>();
        public readonly List<MultimediaItem> gfxUdsImages = new List<MultimediaItem>();
        public readonly List<MultimediaItem> uds = new List<MultimediaItem>();
        public readonly List<MultimediaItem> DocumentImages = new List<MultimediaItem>();
        public MediaLocation Document;

        private readonly Project project;

        public MultimediaBuilder(Project project)
        {
            this.project = project;
        }

        public void buildImageSets()
        {
            var thumb = project.Prj4_GetTrumb();
            if (thumb != null)
                gfxImages.Add(new MultimediaItem { img = thumb, isThumb = true });
            var panorama = project.GetContent(ralveto.db.ContentType.viewer_skybox_panorama);
            if (panorama != null)
                gfxPanoImages.Add(new MultimediaItem { img = panorama });
        }

        public void buildDocumentSet()
        {
        }
    }

    internal static class Prj4Utils
    {
        public static MultimediaBuilder readMultimediaFrom3(Project project, SQLiteConnection dbc)
        {
            return new MultimediaBuilder(project);
        }

        /// <summary>The database keeps no audio of version 3 projects.</summary>
        public static List<MediaLocation> readAudioLocationsFrom3(SQLiteConnection dbc)
        {
            return new List<MediaLocation>();
        }
    }
}
