/*
 * Serves project documents and viewer-scene data kept in SQLite and on disk. Document parts list
 * and remove their per-revision content rows and carry extra part fields through the Responce
 * object. Viewer scene content maps an index to a file listed in a serialized ItemsLocation,
 * resolved under a scene subfolder. Scene properties open read-only SQLite databases per scene,
 * two files per scene with the properties database at the even index and user overrides at the odd
 * one, and cache each connection on first use. Property lookups can follow parent links and then
 * apply user overrides, and hierarchy helpers collect descendant object ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using amazon.lib;
using vim;
using ralveto.db;
using SQLite;
using System.Runtime.InteropServices;

namespace ralveto
{
    public partial class Project : IEnumerable<ProjectEntry>, IDisposable
    {
        public abstract partial class DocumentPart : Project.Document
        {
            /// <summary>
            /// For a part, returns every revision up to the current one that has
            /// DocumentPartContent rows for this part_id. DISTINCT collapses several content rows
            /// in one revision to a single entry. With no ORDER BY, the order is whatever SQLite
            /// yields. Non-parts use the base list.
            /// </summary>
            public override List<ralveto.db.ProjectRev> Revisions()
            {
                
                if (IsPart)
                {
                    // The list is filled inside the delegate and returned afterwards; the helper's
                    // ResultInfo is not checked, so the list holds only what the query added.
                    List<ralveto.db.ProjectRev> lst = new List<ralveto.db.ProjectRev>();
                    project.try_transaction_rollback(delegate (SQLiteConnection dbc)
                    {
                        // The current revision number bounds the result: with current number 5,
                        // revisions 1 to 5 that touched this part are returned and later ones are
                        // skipped.
                        ProjectRev cur = project.currentProjectRev;
                        var lstdb = dbc.Query<ProjectRev>("SELECT DISTINCT pr.id AS id, pr.uuid AS uuid, pr.branch_type AS branch_type, pr.branch_folder AS branch_folder, pr.number AS number, pr.author AS author, pr.created AS created, pr.notes AS notes, pr.description as description, pr.project_version AS project_version, pr.home_viewpoint_uuid AS home_viewpoint_uuid "
                                + "FROM DocumentPartContent dpc INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id WHERE pr.number <= ? AND dp.id == ? ", cur.number, part_id);
                        foreach(ProjectRev rev in lstdb)
                        {
                            lst.Add(rev);
                        }
                        return ResultInfo.Ok;
                    });
                    return lst;
                }
                return base.Revisions();
            }

            /// <summary>
            /// For a part, only works on a viewer branch: it deletes this part's content rows for
            /// the current revision in a committing transaction. Any other branch type returns
            /// false without touching the database.
            /// </summary>
            public override bool RemoveViewerRevision()
            {
                if (IsPart)
                {
                    if (project.currentProjectRev.branch_type != ProjectBranchType.viewer)
                    {
                        return false;
                    }
                    var res = project.try_transaction_commit(delegate (SQLiteConnection dbc)
                    {
                        // delete DocumentPartContent
                        var docpartcontents = dbc.Table<DocumentPartContent>().Where(row => row.document_part_id == part_id && row.project_revision_id == project.currentProjectRev.id).ToArray();
                        // ToArray yields an empty array when nothing matches, so the loop then
                        // does nothing and the commit still succeeds.
                        if (docpartcontents != null)
                        {
                            foreach (var docpartcontent in docpartcontents)
                            {
                                // Rows are deleted one at a time by primary key.
                                dbc.Delete<DocumentPartContent>(docpartcontent.id);
                            }
                        }
                        return ResultInfo.Ok;
                    });
                    // The in-memory state is refreshed only after the deletes committed.
                    if (res.IsOk)
                        UpdateAfterSynk();
                    return res.IsOk;
                }
                return base.RemoveViewerRevision();
            }

            /// <summary>
            /// Extends the base Responce with the part fields; the setter copies them back and also
            /// fills doc_author.
            /// </summary>
            public override Responce responce
            {
                get
                {
                    Responce resp = base.responce;
                    resp.isPart = IsPart;
                    resp.part_id = part_id;
                    resp.part_uuid = part_uuid;
                    resp.part_external_uuid = part_external_uuid;
                    return resp;
                }

                set
                {
                    base.responce = value;
                    IsPart = value.isPart;
                    part_id = value.part_id;
                    part_uuid = value.part_uuid;
                    part_external_uuid = value.part_external_uuid;
                    // A part takes its author from the revision that created the document, and
                    // only when doc_author is still unset; a non-part copies author directly.
                    if (IsPart)
                    {
                        if (doc_author == null)
                        {
                            // Locking the shared connection object serializes this read with other
                            // code that locks the same connection.
                            lock (project.sqliteConnection)
                            {
                                try
                                {
                                    // First throws when no revision matches, so a missing revision
                                    // ends in the catch, is logged, and leaves doc_author null.
                                    var cur = project.sqliteConnection.Table<ProjectRev>().Where(row => row.id == value.doc_created_project_revision_id).First();
                                    if(cur!=null)
                                        doc_author = cur.author;
                                }
                                catch (Exception x)
                                {
                                    Log.Write(x.ToString());
                                }
                            }
                        }
                    }
                    else
                    {
                        doc_author = author;
                    }
                }
            }
        }
        // document change information
        [StructLayout(LayoutKind.Sequential)]
        public struct DocumentChange
        {
            public IDocument doc { get; set; }            // the document that changed or unknown
            public Field fields { get; set; }           // the fields that changed
            /// <summary>
            /// Flags lets values combine, for example Body plus Updated gives 10.
            /// </summary>
            [Flags]
            public enum Field
            {
                None = 0,
                Path = 1,
                Body = 2,
                Added = 4,
                Updated = 8,
                Deleted = 16,
            }
        }

        /// <summary>
        /// Content whose files are listed in an ItemsLocation; each index selects one item, and its
        /// file name is resolved under sub_folder.
        /// </summary>
        public class ViewerSceneContent : Content
        {
            /// <summary>
            /// Stays null until a Responce with a non-null location is assigned; while null, Pathes
            /// is 0, so every index lookup fails.
            /// </summary>
            private ItemsLocation location;

            public ViewerSceneContent(Project project, Responce responce) : this(project)
            {
                this.responce = responce;
            }

            public ViewerSceneContent(Project project) : base(project)
            {
            }

            /// <summary>
            /// Returns null and logs for any index outside 0 to Pathes()-1, so callers must handle
            /// null.
            /// </summary>
            private ItemLocation getPart(int indx)
            {
                var cnt = Pathes();
                if (indx < 0 || indx >= cnt)
                {
                    Log.Write("ViewerSceneContent.getPart : indx {0} not in range [0,{1})", indx, cnt);
                    return null;
                }

                return location.items[indx];
            }

            /// <summary>
            /// Subclasses override this; an empty value makes localPath use the given path
            /// unchanged.
            /// </summary>
            protected virtual string sub_folder { get { return @".scene/viewer"; } }

            public override int Pathes()
            {
                return location == null ? 0 : location.items.Count;
            }

            /// <summary>
            /// Example: path "a.db" becomes Path.Combine(".scene/viewer", "a.db") before the base
            /// resolves it with the branch folder. A null path stays null.
            /// </summary>
            protected override string localPath(string path, string branchFolder = null)
            {
                if (path == null) return null;
                if (string.IsNullOrEmpty(sub_folder))
                {
                    return base.localPath(path, branchFolder);
                }
                else
                {
                    return base.localPath(Path.Combine(sub_folder, path), branchFolder);
                }
            }

            public override string LocalPathByIndex(int indx, string branchFolder = null)
            {
                var part = getPart(indx);
                if (part == null) return null;
                return localPath(part.file_name, branchFolder);
            }

            /// <summary>
            /// An out-of-range index passes null on to fullLocalPath.
            /// </summary>
            public override string FullLocalPathByIndex(int indx, string branchFolder = null)
            {
                return fullLocalPath(LocalPathByIndex(indx, branchFolder));
            }

            public override bool IsLocalExistByIndex(int indx, string branchFolder = null)
            {
                return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
            }

            public override Stream GetStreamByIndex(int indx, string branchFolder = null)
            {
                return getStream(FullLocalPathByIndex(indx, branchFolder));
            }

            /// <summary>
            /// The cloud path is the local relative path computed with an empty branch folder.
            /// </summary>
            public override string CloudPathByIndex(int indx)
            {
                return LocalPathByIndex(indx, string.Empty);
            }

            public override ItemLocation GetLocation(int indx)
            {
                return getPart(indx);
            }

            /// <summary>
            /// True both for an index out of range and for an item whose file name is null or
            /// empty.
            /// </summary>
            public override bool IsEmpty(int indx)
            {
                var loc = GetLocation(indx);
                if (loc == null) return true;
                return string.IsNullOrEmpty(loc.file_name);
            }

            /// <summary>
            /// Out-of-range indexes return false with no change. Otherwise the item is replaced in
            /// memory before the transaction, and the whole location is serialized through the
            /// responce getter into the Content row content_id. A failed commit returns false, but
            /// the in-memory replacement stays.
            /// </summary>
            public override bool UpdateLocation(int indx, ItemLocation location)
            {
                var cnt = Pathes();
                if (indx < 0 || indx >= cnt)
                {
                    return false;
                }
                this.location.items[indx] = location;
                return (project.try_transaction_commit(delegate (SQLiteConnection dbc)
                {
                    db.Content content;
                    var res = responce;
                    // First throws when no Content row has this content_id.
                    content = dbc.Table<db.Content>().Where(row => row.id == content_id).First();
                    content.location = res.location;
                    dbc.Update(content);
                    return ResultInfo.Ok;
                }).IsOk);
            }

            /// <summary>
            /// A null argument compares the current location with null; bytes that fail to
            /// deserialize are logged and count as not equal.
            /// </summary>
            public override bool IsLocalEquals(byte[] otherLocation)
            {
                ItemsLocation otherLoc = null;
                if (otherLocation != null)
                {
                    try
                    {
                        otherLoc = ItemsLocation.Deserialize(otherLocation);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        return false;
                    }
                }

                return ItemsLocation.IsLocalEquals(location, otherLoc);
            }

            /// <summary>
            /// The getter serializes location into resp.location; the setter deserializes it back,
            /// and a null location in the value keeps the previous one.
            /// </summary>
            public override Responce responce
            {
                get
                {
                    Responce resp = base.responce;
                    if (location != null)
                        resp.location = ItemsLocation.SerializeToBytes(location);
                    return resp;
                }
                set
                {
                    base.responce = value;
                    if (value.location != null)
                        location = ItemsLocation.Deserialize(value.location);
                }
            }
        }

        /// <summary>
        /// Same index-based file access, but the files sit directly under the base path because
        /// sub_folder is empty.
        /// </summary>
        public class ViewerScenePropsContent : ViewerSceneContent
        {
            public ViewerScenePropsContent(Project project, Responce responce) : this(project)
            {
                this.responce = responce;
            }

            public ViewerScenePropsContent(Project project) : base(project)
            {
            }

            protected override string sub_folder { get { return string.Empty; } }
        }

        public partial class ViewerSceneProps : IDisposable
        {
            /// <summary>
            /// Holds the file list; scene n uses index 2n for properties and 2n+1 for user
            /// overrides.
            /// </summary>
            private ViewerScenePropsContent content;          // scene properties database content
            /// <summary>
            /// Created on the first successful path lookup and keyed by the even file index;
            /// entries are never removed here.
            /// </summary>
            private Dictionary<int, DBData> dbPropsConnections;
            protected bool _disposed = false;

            /// <summary>
            /// Only logs the available paths; no database is opened until a property is requested.
            /// </summary>
            public ViewerSceneProps(ViewerScenePropsContent content)
            {
                this.content = content;
                Log.Write("ViewerSceneProps : content has {0} pathes", content.Pathes());
                for (int i = 0; i < content.Pathes(); i++)
                {
                    Log.Write("{0} : {1}", i, content.FullLocalPathByIndex(i));
                }
            }

            /// <summary>
            /// Reads the user overrides for a scene from file index 2*sceneIndx+1, so scene 3 reads
            /// index 7. The connection is read-only and closed right after the query. Returns null
            /// for an empty path or on any error.
            /// </summary>
            private List<UserPropertyKeysValues> getUserProps(int sceneIndx)
            {
                try
                {
                    var Userindx = (sceneIndx * 2) + 1;
                    string path = content.FullLocalPathByIndex(Userindx);
                    if (string.IsNullOrEmpty(path))
                    {
                        return null;
                    }
                    using (var db = new SQLiteConnection(path, SQLiteOpenFlags.ReadOnly, true))
                    {
                        // Key is an inner join, but value and group are left joins, so rows with a
                        // missing value come back with a null Value, which GetProperties treats as
                        // a removal.
                        const string q = "SELECT pv.Guid as Guid, dgr.Value as 'Group', dk.Value as Key, dv.Value as Value FROM UserPropertyKeysValues pv Inner join StringsDictionary dk on dk.Id = pv.KeyId Left join StringsDictionary dv on dv.Id = pv.ValueId Left join StringsDictionary dgr on dgr.Id = pv.GroupKeyId";
                        return db.Query<UserPropertyKeysValues>(q);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("ERROR while getUserProps : {0}", ex);
                    return null;
                }
            }
            /// <summary>
            /// Returns the cached DBData for file index 2*sceneIndx, so scene 3 uses index 6. It
            /// opens and caches the connection on first use. An empty path or an open failure
            /// returns null, and nothing is cached, so the next call tries again.
            /// </summary>
            private DBData getDB(int sceneIndx)
            {
                ThrowIfDisposed();

                int indx = sceneIndx * 2;
                DBData dbProps;
                if (dbPropsConnections != null && dbPropsConnections.TryGetValue(indx, out dbProps))
                {
                    return dbProps;
                }
                string path = content.FullLocalPathByIndex(indx);
                if (string.IsNullOrEmpty(path))
                {
                    Log.Write("getDB : empty path for idx {0}", indx);
                    return null;
                }
                if (dbPropsConnections == null)
                {
                    dbPropsConnections = new Dictionary<int, DBData>();
                }
                try
                {
                    DBData db = new DBData();
                    db.db = new SQLiteConnection(path, SQLiteOpenFlags.ReadOnly, true);
                    // User overrides are loaded once with the connection and reused from the cache
                    // afterwards.
                    db.userProps = getUserProps(sceneIndx);
                    dbProps = db;
                    dbPropsConnections.Add(indx, dbProps); // potential race condition
                    return dbProps;
                }
                catch (Exception ex)
                {
                    Log.Write("ERROR opening props db : {0}", ex.ToString());

                    return null;
                }
            }

            private DBData getDB(ObjectColliderDef obj)
            {
                return getDB(obj.DB_SceneIndex);
            }

            /// <summary>
            /// The key string is turned into KeyId by Hash.Int, so it must hash the same way the
            /// database was built. Only the first matching row is returned, and false means there
            /// is no database or no row.
            /// </summary>
            public bool GetProperty(ObjectColliderDef obj, string key, out string value)
            {
                value = null;
                var db = getDB(obj);
                if (db == null)
                {
                    return false;
                }

                var k = Hash.Int(key);
                var res = db.db.Query<Resp>("SELECT dv.Value As value FROM PropertyKeysValues pv Inner join StringsDictionary dv on dv.Id = pv.ValueId where pv.Id = ? AND pv.KeyId=?", obj.DB_PropsId, k);
                if (res == null || res.Count == 0)
                {
                    return false;
                }

                value = res[0].value;
                return true;
            }

            /// <summary>
            /// Same as the single-key lookup, but the group name is hashed too and must match
            /// GroupKeyId.
            /// </summary>
            public bool GetProperty(ObjectColliderDef obj, string key, string groupkey, out string value)
            {
                value = null;

                var db = getDB(obj);

                if (db == null)
                {
                    return false;
                }

                var k = Hash.Int(key);
                var Gk = Hash.Int(groupkey);


                var res = db.db.Query<Resp>("SELECT dv.Value As value FROM PropertyKeysValues pv Inner join StringsDictionary dv on dv.Id = pv.ValueId where pv.Id = ? AND pv.KeyId=? AND pv.GroupKeyId=?", obj.DB_PropsId, k, Gk);
                if (res == null || res.Count == 0)
                {
                    return false;
                }

                value = res[0].value;
                return true;
            }

            /// <summary>
            /// A fresh depth counter per call bounds the inheritance walk for this request only.
            /// </summary>
            public bool GetProperties(ObjectColliderDef obj, ObjectDescripData data, bool hier)
            {
                int depth = 0;
                return getProperties(obj, data, hier, ref depth);
            }

            /// <summary>
            /// Collects own and inherited properties, then applies user overrides selected by the
            /// "Family Name" value, and finally turns null values into empty strings.
            /// </summary>
            private bool getProperties(ObjectColliderDef obj, ObjectDescripData data, bool hier, ref int depth)
            {
                var db = getDB(obj);
                if (db == null)
                {
                    Log.Write("ERROR at GetProperties : db is null");
                    return false;
                }

                using (new Utils.LogStopwatch(null, null))
                {
                    try
                    {
                        // The transaction only brackets reads; rollback in finally ends it even
                        // when the query throws, and the exception still propagates.
                        db.db.BeginTransaction();
                        getPropertiesHier(db, obj, data, hier, ref depth);
                    }
                    finally
                    {
                        db.db.Rollback();
                    }

                    var res = data.descriptions;
                    if (db.userProps != null)
                    {
                        // Overrides apply only when the collected list has a "Family Name" entry;
                        // its value selects the user rows.
                        var famName = res.Find(item => item.key == "Family Name");
                        if (famName != null)
                        {
                            var listUser = db.GetUserProps(famName.value);

                            if (listUser != null)
                            {

                                foreach (var user in listUser)
                                {
                                    var itemp = res.Find(it => (it.key == user.Key && it.group == user.Group));

                                    // A null override value removes the matching key and group
                                    // entry; Remove does nothing when none exists. An existing
                                    // entry gets the new value, and a new key and group pair is
                                    // appended.
                                    if (user.Value == null)
                                    {
                                        res.Remove(itemp);
                                    }
                                    else if (itemp != null)
                                    {
                                        itemp.value = user.Value;
                                    }
                                    else
                                    {
                                        res.Add(new EntryStringString { group = user.Group, key = user.Key, value = user.Value });
                                    }
                                }
                            }
                        }
                    }

                    if (res == null)
                    {
                        Log.Write("GetProperties : result is empty");
                        return false;
                    }

                    // Callers never see null values; each is replaced with an empty string.
                    foreach (var r in res)
                    {
                        if (r.value == null)
                        {
                            r.value = string.Empty;
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// The first call's rows become the descriptions list. Rows from parents are added only
            /// when that key and group pair is still missing, so the object's own values win over
            /// inherited ones.
            /// </summary>
            private void getPropertiesHier(DBData dbProps, ObjectColliderDef obj, ObjectDescripData data,
                bool hier, ref int depth)
            {
                // depth is shared by ref across siblings and levels, so one GetProperties call
                // makes at most 11 calls here: depths 0 to 10 pass, and the 12th returns at once.
                if (depth++ > 10)
                {
                    Log.Write("GetProperties : recurse depth more than {0} obj.DB_PropsId = {1}", 10, obj.DB_PropsId);
                    return;
                }

                using (new Utils.LogStopwatch(null, null))
                {
                    // The value join is inner, so keys without a value row are left out here.
                    var res = dbProps.db.Query<EntryStringString>("SELECT dk.Value as key, dv.Value as value, dgr.Value as 'group' FROM PropertyKeysValues pv Inner join StringsDictionary dk on dk.Id = pv.KeyId Inner join StringsDictionary dv on dv.Id = pv.ValueId Left join StringsDictionary dgr on dgr.Id = pv.GroupKeyId where pv.Id = ?", obj.DB_PropsId);
                    if (data.descriptions == null)
                    {
                        data.descriptions = res;
                    }
                    else
                    {
                        foreach (var item in res)
                        {
                            var itemp = data.descriptions.Find(x => (x.key == item.key && x.group == item.group));
                            if (itemp == null)
                            {
                                data.descriptions.Add(item);
                            }
                        }
                    }

                    if (hier)
                    {
                        var pp = dbProps.db.Query<ObjectPropertiesHierarchy>("select * from ObjectPropertiesHierarchy where id = ?", obj.DB_PropsId);
                        if (pp != null)
                        {
                            foreach (var p in pp)
                            {
                                // Skips a zero parent and a self-reference; the parent keeps the
                                // same scene index, so it is read from the same database.
                                if (p != null && p.ParentProperties != 0 && p.ParentProperties != obj.DB_PropsId)
                                {
                                    var parent = new ObjectColliderDef()
                                    {
                                        DB_PropsId = p.ParentProperties,
                                        DB_SceneIndex = obj.DB_SceneIndex
                                    };
                                    getPropertiesHier(dbProps, parent, data, true, ref depth);
                                }
                            }
                        }
                    }
                }
            }

            private List<long> getHierarchyChilds(DBData dbData, long EvvirelId, ref int depth)
            {
                // depth counts nesting levels only, since each child receives its own copy, so
                // hierarchies nested deeper than 11 levels are cut off below that level.
                if (depth++ > 10)
                {
                    Log.Write("getHierarchyChilds : recurse depth more than {0}, EvvirelId={1}", 10, EvvirelId);
                    return null;
                }

                // Direct children are listed first, then each child's descendants, and the start
                // id is left out. For a root with children A and B, where A has A1, the result is
                // A, B, A1.
                var res = dbData.db.Query<ObjectsInSceneHierarchy>("SELECT * FROM ObjectsInSceneHierarchy pv where pv.ParentObject = ?", EvvirelId);
                if (res == null || res.Count == 0)
                {
                    return null;
                }

                var lst = new List<long>();
                foreach (var r in res)
                {
                    lst.Add(r.EvvirelId);
                }

                foreach (var r in res)
                {
                    int childDepth = depth;
                    var l = getHierarchyChilds(dbData, r.EvvirelId, ref childDepth);
                    if (l != null)
                    {
                        lst.AddRange(l);
                    }
                }

                return lst;
            }

            /// <summary>
            /// Finds the first row whose AuthoringToolId matches and collects its descendants
            /// inside a read transaction that is rolled back. It returns null for an empty id, for
            /// an unknown id, or when there are no children.
            /// </summary>
            private List<long> getHierarchyChilds(DBData dbData, string authoring_tool_id)
            {
                if (String.IsNullOrEmpty(authoring_tool_id))
                {
                    return null;
                }
                try
                {
                    dbData.db.BeginTransaction();
                    var res = dbData.db.Table<ObjectsInSceneHierarchy>().Where(row => row.AuthoringToolId == authoring_tool_id).FirstOrDefault();
                    if (res == null) return null;
                    int depth = 0;

                    return getHierarchyChilds(dbData, res.EvvirelId, ref depth);

                }
                finally
                {
                    dbData.db.Rollback();
                }
            }

            /// <summary>
            /// Returns the start id followed by its descendants in pre-order: for a root R with
            /// children A and B, where A has A1, it returns R, A, A1, B. Each child gets its own
            /// depth copy, so up to 11 nesting levels are kept along every path, and a deeper
            /// subtree is dropped.
            /// </summary>
            private List<long> getRelatives(DBData dbData, long EvvirelId, ref int depth)
            {
                if (depth++ > 10)
                {
                    Log.Write("getRelatives : recurse depth more than {0}, EvvirelId={1}", 10, EvvirelId);
                    return null;
                }
                var lst = new List<long>();
                lst.Add(EvvirelId);

                var res = dbData.db.Query<ObjectsInSceneHierarchy>("SELECT * FROM ObjectsInSceneHierarchy pv where pv.ParentObject = ?", EvvirelId);
                if (res == null || res.Count == 0)
                {
                    return lst;
                }

                foreach (var r in res)
                {
                    int childDepth = depth;
                    var l = getRelatives(dbData, r.EvvirelId, ref childDepth);
                    if (l != null)
                    {
                        lst.AddRange(l);
                    }
                }

                return lst;
            }

            /// <summary>
            /// Like the descendants lookup, but the result always starts with the matched object's
            /// own id; it is still null for an empty or unknown AuthoringToolId.
            /// </summary>
            private List<long> getRelatives(DBData dbData, string authoring_tool_id)
            {
                if (String.IsNullOrEmpty(authoring_tool_id))
                {
                    return null;
                }
                try
                {
                    dbData.db.BeginTransaction();
                    var res = dbData.db.Table<ObjectsInSceneHierarchy>().Where(row => row.AuthoringToolId == authoring_tool_id).FirstOrDefault();
                    if (res == null) return null;
                    int depth = 0;

                    return getRelatives(dbData, res.EvvirelId, ref depth);

                }
                finally
                {
                    dbData.db.Rollback();
                }
            }
        }
    }
}
