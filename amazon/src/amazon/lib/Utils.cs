using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
#if UNITY_WEBPLAYER
using vrcl_db = ralveto.UnityWeb.db;
#else
using vrcl_db = ralveto.db;
#endif

#if !UNITY_WEBPLAYER
using ICSharpCode.SharpZipLib.Core;
#endif

namespace amazon.lib
{
    public static class Utils
    {
        static Func<vim.SSheet, List<string>, ResultInfo> sheetAction;
        #region Convert 2-4
        /// <summary>
        /// opens v4 project
        /// </summary>
        /// <param name="prj">Set existing project to not open new handle</param>
        public static ResultInfo OpenProject4(
            ralveto.ProjectReference projectReference,
            out vim.ProjectDef projectDef2,
            ref ralveto.Project prj,
            ralveto.ProgressAsyncInterface progress = null)
        {
            vim.ProjectDef projectDef = null;
            var prj2 = prj;
            var r = RevisionControl.Try(() =>
            {
                if (prj2 == null)
                {
                    string filePath = projectReference.FilePath;
                    if (string.IsNullOrEmpty(filePath))
                    {
                        filePath = ralveto.ProjectReference.MakeFilePath(projectReference.BucketName);
                    }
                    prj2 = RevisionControl.OpenProject(projectReference, true);
                    if (prj2 == null)
                    {
                        return new ResultInfo(Result.ErrorExceptionCaught, "Failed to open project");
                    }
                    var branchTypes = new vrcl_db.ProjectBranchType[]
                    { vrcl_db.ProjectBranchType.wip, vrcl_db.ProjectBranchType.main };
                    foreach (var branchType in branchTypes)
                    {
                        var id = prj2.Prj4_QueryLastRevision(branchType);
                        if (id > 0)
                        {
                            prj2.Prj4_SelectRevisonById(id);
                            break;
                        }
                    }
                }
                int.TryParse(prj2.Params.revision, out var startRevision);

                var r3 = LoadProjectInfo(prj2, out projectDef, progress);
                if (!r3.IsSucceeded)
                {
                    return r3;
                }

                if (projectDef == null || projectDef.scenes.Count == 0)
                {
                    return new ResultInfo(Result.ErrorContentMissing);
                }
                return ResultInfo.Ok;
            }, "OpenProject4");
            prj = prj2;
            projectDef2 = projectDef;
            return r;
        }

        public static ralveto.Project test_convertProject2to4(ralveto.ProjectReference projectReference)
        {
            if (string.IsNullOrEmpty(projectReference.FilePath))
            {
                projectReference = new ralveto.ProjectReference(projectReference.BucketName,
                    ralveto.ProjectReference.MakeFilePath(projectReference.BucketName));
            }

            ralveto.Project prj = null;
            if (projectReference.IsCloudProject())
            {
                prj = RevisionControl.Update(projectReference, out var _res, out var _, false);
                if (!_res.IsOk)
                {
                    return null;
                }
            }
            else
            {
                // local project
                prj = ralveto.Project.Open(projectReference.FilePath, projectReference.BucketName);
            }
            if (ralveto.ProjectParams.CompareVersions(prj.Params.version, "v3.99") < 0)
            {
                if (!convertProject2to4(prj, false, true).IsOk)
                {
                    return null;
                }
            }
            return prj;
        }

        public static ResultInfo tryConvertProject2to4(ralveto.ProjectReference projectReference,
            bool converViewer,
            out vim.ProjectDef projectDef2,
            ref ralveto.Project prj,
            ralveto.ProgressAsyncInterface progressAsync = null
            )
        {
            vim.ProjectDef projectDef = null;
            var prj2 = prj;
            BelbevikProgressArgs progress = new BelbevikProgressArgs("tryConvert", null, 0f, 1f);
            const float convert_step = 0.33f;
            float update_step = 0.33f;
            float commit_step = 0.33f;

            EventHandler<BelbevikProgressArgs> progressEvent = (obj, args) =>
            {
                if (progressAsync != null)
                {
                    progressAsync.set(0.1f + args.Value * 0.9f, args.Message);
                }
            };

            RevisionControl.progressCallback += progressEvent;
            var r = RevisionControl.Try(() =>
            {
                if (prj2 == null)
                {
                    string filePath = projectReference.FilePath;
                    if (string.IsNullOrEmpty(filePath))
                    {
                        filePath = ralveto.ProjectReference.MakeFilePath(projectReference.BucketName);
                    }
                    // open project
                    if (projectReference.IsCloudProject())
                    {
                        // cloud project
                        var r1 = RevisionControl.Update(projectReference, out var _r, out var _);
                        if (!_r.IsSucceeded)
                        {
                            return _r;
                        }
                        prj2 = r1;
                    }
                    else
                    {
                        // local project
                        prj2 = ralveto.Project.Open(filePath, projectReference.BucketName);
                    }

                    progress.Increment(update_step);

                    if (prj2 == null)
                    {
                        return new ResultInfo(Result.ErrorExceptionCaught, "Failed to open project");
                    }
                    int.TryParse(prj2.Params.revision, out var startRevision);
                    if (ralveto.ProjectParams.CompareVersions(prj2.Params.version, "v3.99") < 0)
                    {
                        var r2 = convertProject2to4(prj2, true, converViewer,
                            out projectDef,
                            progress.Child(convert_step));

                        if (projectDef != null)
                        {
                            projectDef.prms = ToProjectDefPrms(prj2);

                        }
                        if (r2.IsOk && projectReference.IsCloudProject())
                        {
                            var r1 = RevisionControl.Commit(prj2.Prj4_FolderPath(), false, "Convert to V4", null,
                                prj2 as BelbevikProject, null, progress.Child(commit_step)
                            , true
                            );
                            if (r1.res == 0)
                            {
                                prj2.Prj4_FixConvertCloudProject2to4();
                            }
                            r2 = r1;
                        }
                        if (!r2.IsOk)
                        {
                            // undo project because permanently always true
                            prj2.Dispose();
                            prj2 = null;
                        }
                        return r2;
                    }
                }

                int.TryParse(prj2.Params.revision, out var startRevision1);
                var r3 = LoadProjectInfo(prj2, out projectDef);
                if (!r3.IsSucceeded)
                {
                    return r3;
                }
                if (projectDef == null || projectDef.scenes.Count == 0)
                {
                    return new ResultInfo(Result.ErrorContentMissing);
                }
                return new ResultInfo(Result.NoNewData);
            }, "tryConvertProject2to4");
            RevisionControl.progressCallback -= progressEvent;

            prj = prj2;
            projectDef2 = projectDef;
            return r;
        }

        public static ResultInfo convertProject2to4(ralveto.Project prj2, bool permanently, bool converViewer)
        {
            return convertProject2to4(prj2, permanently, converViewer, out var _, null);
        }

        private static ResultInfo convertProject2to4(ralveto.Project prj2, bool permanently,
            bool converViewer, out vim.ProjectDef projectDef, BelbevikProgressArgs progress)
        {
            ralveto.FolderStorage prj4 = null;
            projectDef = null;
            string p4Folder = null;
            try
            {
                var r = new ResultInfo(Result.ErrorExceptionCaught);

                p4Folder = Path.Combine(Path.GetDirectoryName(prj2.ProjectPath), Path.GetFileNameWithoutExtension(prj2.ProjectPath));
                // remove prj4 folder if any
                if (Directory.Exists(p4Folder))
                {
                    Directory.Delete(p4Folder, true);
                }
                Directory.CreateDirectory(p4Folder);
                _docsTransforms.Clear();

                prj4 = ralveto.FolderStorage.Create(p4Folder);

                if (progress == null)
                {
                    progress = new BelbevikProgressArgs("Convert", null);
                }
                const float step = 0.25f;
                // write project
                vrcl_db.ProjectRev project_revision;
                int p2_revision = -1;
                if (!string.IsNullOrEmpty(prj2.Params.bucketName))
                {
                    p2_revision = 0;
                    int.TryParse(prj2.Params.revision, out p2_revision);
                }
                string p4_revision_path = null;

                while (true)
                {
                    r = convertProjectRev2to4(prj2, permanently, p2_revision, p4Folder, prj4.dbc,
                        out project_revision, progress.Child(step, "ProjectRev"));
                    if (!r.IsOk)
                    {
                        break;
                    }


                    if (string.IsNullOrEmpty(project_revision.branch_folder))
                    {
                        p4_revision_path = p4Folder;
                    }
                    else
                    {
                        p4_revision_path = Path.Combine(p4Folder, project_revision.branch_folder);
                    }
                    // hack for sheets order
                    {
                        // load sheet descriptions
                        var p2_sheet_desc = ralveto.Project.MakePath(ralveto.Project.FileType.sheet, vim.SSheet.SHEETS_DESC_FILE);
                        DateTime p2sheet_desc_time;
                        vim.SSheets sheets = null;
                        using (var st = prj2.GetItemStream(p2_sheet_desc, out p2sheet_desc_time, ralveto.Project.FileType.unknown, false))
                        {
                            if (st != null)
                            {
                                sheets = vim.SSheets.Deserialize(st);
                                traverseSheets(sheets, null, (sheet, path) => ResultInfo.Ok);
                            }
                        }
                    }


                    r = convertEditorRev2to4(prj2, permanently, p2_revision, p4_revision_path,
                        project_revision.id, out int document_id, prj4.dbc, out projectDef, progress.Child(step, "Editor"));
                    if (!r.IsOk)
                    {
                        break;
                    }

                    // cad misc files
                    r = convertMiscfilesRev2to4(prj2, p2_revision, p4_revision_path,
                        project_revision.id, document_id, prj4.dbc, progress.Child(step));
                    if (!r.IsOk)
                    {
                        break;
                    }

                    // cad viewer
                    if (converViewer)
                    {
                        var scenestorage = vim.ZipStorage.Open(prj2.zipManager);
                        if (scenestorage != null)
                        {
                            r = convertViewerScene2to4(prj2, scenestorage,
                                true, permanently, p2_revision, p4_revision_path,
                                prj4.dbc, project_revision.id, progress.Child(step, "Viewer"), false
                                );
                            if (!r.IsOk)
                            {
                                break;
                            }
                        }
                    }

                    r = convertMarkers2to4(prj2);

                    // steps after convertation

                    // if not peremenetly - convert project to be working project
                    if (!permanently)
                    {
                        try
                        {
                            prj4.dbc.BeginTransaction();
                            project_revision.branch_type = vrcl_db.ProjectBranchType.work;
                            prj4.dbc.Update(project_revision);
                            prj4.dbc.Update(new vrcl_db.ProjectProp() { id = vrcl_db.ProjectPropType.current_rev_id, asInt = project_revision.id });
                            prj4.dbc.Commit();
                        }
                        catch (Exception e)
                        {
                            prj4.dbc.Rollback();
                            if (prj4 != null)
                            {
                                prj4.Close();
                            }

                            Log.WriteError("convertProject2to4.updateDB", e);
                            try
                            {
                                if (Directory.Exists(p4Folder))
                                {
                                    Directory.Delete(p4Folder, true);
                                }
                            }
                            catch { }
                            return new ResultInfo(Result.ErrorExceptionCaught, e.Message);

                        }
                    }
                    break;
                }
                prj4.Close();
                // it is saved under VS, now try to open result project
                if (r.res == 0)
                {
                    prj2.storage.Close();
                    prj2.storage = ralveto.FolderStorage.Open(p4Folder);

                    // update mainbranch home_viewpoint
                    if (!string.IsNullOrEmpty(project_revision.home_viewpoint_uuid))
                    {
                        var vpInfo = prj2.Prj4_GetViewPoint(project_revision.home_viewpoint_uuid, project_revision);
                        if (vpInfo != null)
                        {
                            // set viewpoint with new uuid
                            if (!string.Equals(project_revision.home_viewpoint_uuid, vpInfo.UUID))
                            {
                                project_revision.home_viewpoint_uuid = vpInfo.UUID;
                                prj2.sqliteConnection.Update(project_revision);
                            }
                        }
                    }

                    prj2.Prj4_selectRevisonById(project_revision.id, false);
                    prj2.Prj4_getRevisionParamsLocal(prj2.Params.bucketName);
                    if (projectDef != null)
                    {
                        projectDef.project_path = prj2.Prj4_currentBranchFolderPath();
                    }
                }
                else
                {
                    if (Directory.Exists(p4Folder))
                        Directory.Delete(p4Folder, true);
                }


                return r;
            }
            catch (Exception e)
            {
                if (prj4 != null)
                {
                    prj4.Close();
                }
                Log.WriteError("convertProject2to4", e);
                try
                {
                    if (Directory.Exists(p4Folder))
                    {
                        Directory.Delete(p4Folder, true);
                    }
                }
                catch { }

                return new ResultInfo(Result.ErrorExceptionCaught, e.Message);
            }
        }

        private static ResultInfo convertProjectRev2to4(ralveto.Project prj2, bool permanently, int p2CloudRevision,
            string p4Folder, SQLite.SQLiteConnection dbc, out vrcl_db.ProjectRev project_revision,
            BelbevikProgressArgs progress)
        {
            project_revision = null;
            try
            {
                dbc.BeginTransaction();
                string uid = Guid.NewGuid().ToString("N");
                var rev = new vrcl_db.ProjectRev()
                {
                    uuid = uid,
                    branch_type = vrcl_db.ProjectBranchType.main,
                    branch_folder = null,
                    author = vim.UserInfo.CurrentUserEMail,
                    created = DateTime.Now.ToUniversalTime(),
                    project_version = permanently ? "v4.00" : "v3.99",
                    home_viewpoint_uuid = prj2.Params.homeViewpointId,
                };
                int n = 0;
                if (int.TryParse(prj2.Params.revision, out n))
                {
                    rev.number = n;
                }
                if (!prj2.IsLocal && permanently)
                {
                    rev.project_version = "v3.99";
                }
                dbc.Insert(rev);
                project_revision = rev;
                dbc.Update(new vrcl_db.ProjectProp() { id = vrcl_db.ProjectPropType.project_created, asBool = true });
                dbc.Update(new vrcl_db.ProjectProp() { id = vrcl_db.ProjectPropType.bucket_name, asString = prj2.Params.bucketName });
                if (vim.UserInfo.CurrentUser.ServerRegion != null)
                {
                    dbc.Update(new vrcl_db.ProjectProp() { id = vrcl_db.ProjectPropType.server_region, asString = vim.UserInfo.CurrentUser.ServerRegion.id });
                }
                dbc.Update(new vrcl_db.ProjectProp() { id = vrcl_db.ProjectPropType.title, asString = prj2.Title });
                dbc.Update(new vrcl_db.ProjectProp() { id = vrcl_db.ProjectPropType.cloud_storage, asString = prj2.Params.cloudStorage == null ? null : prj2.Params.cloudStorage.api });
                dbc.Update(new vrcl_db.ProjectProp() { id = vrcl_db.ProjectPropType.local_storage_path, asString = prj2.Params.GetLocalStoragePath() });
                if (!string.IsNullOrEmpty(prj2.Params.revisionBeforeDetaching))
                {
                    dbc.Update(new vrcl_db.ProjectProp() { id = vrcl_db.ProjectPropType.revisionBeforeDetaching, asString = prj2.Params.revisionBeforeDetaching });
                }
                if (!string.IsNullOrEmpty(prj2.Params.bucketNameBeforeDetaching))
                {
                    dbc.Update(new vrcl_db.ProjectProp() { id = vrcl_db.ProjectPropType.bucketNameBeforeDetaching, asString = prj2.Params.bucketNameBeforeDetaching });
                }
                dbc.Commit();
            }
            catch (Exception e)
            {
                Log.WriteError("convertProjectRev2to4", e);
                dbc.Rollback();
                return new ResultInfo(Result.IOError, e.ToString());
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// inserts descriptions from objects
        /// </summary>
        /// <param name="dbc">if it is null, nothing is written</param>
        /// <returns>ObjectPropertiesHierarchy Id</returns>
        static long insertObjectDescripData(
            SQLite.SQLiteConnection dbc,
            vim.ObjectDescripData data
            )
        {

            // generate id
            long objectPropertiesHierarchyId = (long)vim.Hash.Long(Guid.NewGuid().ToString());
            foreach (var kv in data.descriptions)
            {
                // split group and key
                int ipos = kv.key.IndexOf(ralveto.Utils.GROUP_DELIMETER);
                if (ipos >= 0)
                {
                    kv.key0 = kv.key.Substring(ipos + ralveto.Utils.GROUP_DELIMETER.Length);
                    kv.group = kv.key.Substring(0, ipos);
                }
                else
                {
                    kv.key0 = kv.key;
                }

                uint keyHash = vim.Hash.Int(kv.key0);
                uint groupHash = vim.Hash.Int(kv.group);
                uint valueHash = vim.Hash.Int(kv.value);
                // update strings dictionary

                if (dbc != null)
                {
                    dbc.InsertOrReplace(new vrcl_db.StringsDictionary() { Id = keyHash, Value = kv.key0 });
                    dbc.InsertOrReplace(new vrcl_db.StringsDictionary() { Id = groupHash, Value = kv.group });
                    dbc.InsertOrReplace(new vrcl_db.StringsDictionary() { Id = valueHash, Value = kv.value });
                }


                var propertyKeysValues = new vrcl_db.PropertyKeysValues
                {
                    Id = objectPropertiesHierarchyId,
                    GroupKeyId = vim.Hash.Int(kv.group),
                    KeyId = vim.Hash.Int(kv.key0),
                    ValueId = vim.Hash.Int(kv.value)
                };

                if (dbc != null)
                {
                    dbc.Insert(propertyKeysValues);
                }

            }
            return objectPropertiesHierarchyId;
        }

        static void setObjectColliderDef(vim.ObjectColliderDef obj, int DB_SceneIndex, long DB_PropsId)
        {
            obj.DB_SceneIndex = DB_SceneIndex;
            obj.DB_PropsId = DB_PropsId;
        }

        public static ResultInfo convertViewerProperties2to4(ralveto.Project prj, vim.Storage p2Storage,
            ref vim.SceneDef def, string p4Folder, ref vim.ItemsLocation locations)
        {
            locations = null;
            List<long> pids = new List<long>();
            string rToWork = ".scene/viewer/";
            var uuid = System.Guid.NewGuid().ToString();
            string relPathDb = Path.Combine(rToWork, uuid + ".db");
            string fullPathDb = Path.Combine(p4Folder, relPathDb);
            ralveto.Utils.EnsureDirectory(fullPathDb);

            using (var dbc = new SQLite.SQLiteConnection(fullPathDb, true))
            {
                try
                {
                    dbc.BeginTransaction();
                    dbc.CreateTable<vrcl_db.ObjectPropertiesHierarchy>();
                    dbc.CreateTable<vrcl_db.ObjectsInSceneHierarchy>();
                    dbc.CreateTable<vrcl_db.PropertyKeysValues>();
                    dbc.CreateTable<vrcl_db.StringsDictionary>();

                    foreach (var desc in def.objectsDescrip)
                    {
                        var bd = def.blobs[desc.storage.blob_index];
                        using (var xs = p2Storage.OpenEntry(bd.path))
                        {
                            xs.Position = desc.storage.offset;
                            var data = vim.ObjectDescripData.DeserializeLength(xs, (int)desc.storage.lenght);
                            pids.Add(insertObjectDescripData(dbc, data));
                        }
                    }

                    foreach (var obj in def.objectsCollider)
                    {
                        int indexObjectDesc = obj.obj_descriptor_index;
                        int indexRoomDesc = obj.descriptor_index;
                        if (indexObjectDesc < 0 &&
                            indexRoomDesc >= 0)
                        {
                            indexObjectDesc = indexRoomDesc;
                            indexRoomDesc = -1;
                        }
                        // set target data id
                        // negative index - data_index vritual animation data id
                        setObjectColliderDef(obj, 0, indexObjectDesc >= 0 ? pids[indexObjectDesc] : (obj.DB_PropsId));

                        // room ?
                        if (indexRoomDesc >= 0)
                        {
                            int roomDescriptorIdx = indexRoomDesc;
                            var colliderPropertiesHierarchy = new vrcl_db.ObjectPropertiesHierarchy()
                            {
                                Id = obj.DB_PropsId,
                                ParentProperties = pids[roomDescriptorIdx]
                            };
                            if (dbc != null)
                            {
                                dbc.Insert(colliderPropertiesHierarchy);
                            }
                        }
                    }

                    dbc.ExecuteScalar<string>("CREATE INDEX StringsIndx on StringsDictionary (Id)");
                    dbc.ExecuteScalar<string>("CREATE INDEX PropertyIndx on PropertyKeysValues (Id)");
                    dbc.ExecuteScalar<string>("CREATE INDEX ObjectPropertiesIndx on ObjectPropertiesHierarchy (Id)");
                    dbc.ExecuteScalar<string>("CREATE INDEX ObjectsInSceneIndx on ObjectsInSceneHierarchy (EvvirelId)");
                }
                catch (Exception err)
                {
                    Log.WriteError("convertViewerProperties2to4", err);
                    return new ResultInfo(Result.ErrorExceptionCaught, ex: err);
                }
                finally
                {
                    dbc.Commit();
                    dbc.Close();
                }
            }



            locations = new vim.ItemsLocation() { items = new List<vim.ItemLocation>() };
            locations.items.Add(ralveto.Utils.LocalItemLocation(relPathDb, p4Folder));
            locations.items.Add(new vim.ItemLocation());
            return ResultInfo.Ok;

        }

        private static ResultInfo getViewerProperties_v4(ralveto.Project prj, ref vim.ItemsLocation locations)
        {
            locations = null;
            if (!prj.IsFolderStorage)
            {
                return new ResultInfo(Result.ErrorContentMissing, "Project is not a folder storag");
            }
            var cads = prj.Prj4_GetCads();
            if (cads == null || cads.Count == 0)
            {
                return new ResultInfo(Result.ErrorContentMissing);
            }
            locations = new vim.ItemsLocation() { items = new List<vim.ItemLocation>() };
            foreach (var cad in cads)
            {
                for (int i = 0; i < cad.property.Pathes(); ++i)
                {
                    vim.ItemLocation l = cad.property.GetLocation(i);
                    if (l == null)
                    {
                        l = new vim.ItemLocation();
                    }
                    locations.items.Add(l);
                    vim.ItemLocation l1 = null;
                    if (cad.user_property != null && i < cad.user_property.Pathes())
                    {
                        l1 = cad.user_property.GetLocation(i);
                    }
                    if (l1 == null)
                    {
                        l1 = new vim.ItemLocation();
                    }
                    locations.items.Add(l1);
                }
            }

            return ResultInfo.Ok;
        }

        private static ResultInfo convertViewerSceneCloud2to4(
            ralveto.Project prj2,
            vim.Storage p2Storage,
            bool permanently,
            ref vim.SceneDef def,
            string p4Folder,
            ref string definition_file_name,
            out ulong definition_hash,
            out List<string> originBlobNames,
            BelbevikProgressArgs progress
            )
        {
            var r = ResultInfo.Ok;
            definition_hash = 0;
            originBlobNames = null;
            try
            {
                string p2FolderPath = Path.Combine(p4Folder, ".scene/viewer/");
                if (!Directory.Exists(p2FolderPath))
                {
                    Directory.CreateDirectory(p2FolderPath);
                }

                if (permanently)
                {
                    // nothing to do if this is already new cloud project
                    bool newProj = true;
                    foreach (var b in def.blobs)
                    {
                        if (b.hash == 0)
                        {
                            newProj = false;
                            break;
                        }
                    }
                    if (newProj)
                    {
                        var buf = new byte[0x4000];
                        originBlobNames = new List<string>(def.blobs.Count);
                        foreach (var b in def.blobs)
                        {
                            using (var source = p2Storage.OpenEntry(b.path))
                            {
                                if (source != null)
                                {
                                    using (var destination = File.Create(Path.Combine(p2FolderPath, b.hash.ToString())))
                                    {
                                        StreamUtils.Copy(source, destination, buf);
                                    }
                                }
                            }
                            originBlobNames.Add(b.path);
                            b.path = b.hash.ToString();
                        }
                    }
                    else
                    {
                        // download prev cloud version
                        var ci = new ralveto.Project.RequestContentItem()
                        {
                            localPath = Path.Combine(p2FolderPath, definition_file_name),
                            cloudPath = Path.Combine(".scene/viewer/", definition_file_name),
                            location = new vim.ItemLocation()
                            {
                                cloud_flags = 1 | 2
                            }
                        };

                        ralveto.ProgressAsyncBase local_progress = new ralveto.ProgressAsyncBase(new System.Action<ralveto.ProgressAsyncInterface>((p) => {}));
                        (prj2 as BelbevikProject).RequestContent(ci, (r0, path0) =>
                        {
                            r = r0;
                            local_progress.TaskEnded = true;
                        }, local_progress);

                        while (!local_progress.TaskEnded)
                        {
                            System.Threading.Thread.Sleep(100);
                        }

                        if (!r.IsOk)
                        {
                            return r;
                        }

                        var fs = vim.FolderStorage.Open(p4Folder, definition_file_name);
                        for (int i = 0; i < def.objectsCollider.Count; i++)
                        {
                            var obj1 = def.objectsCollider[i];
                            var obj2 = fs.sceneDef.objectsCollider[i];
                            setObjectColliderDef(obj2, obj1.DB_SceneIndex, obj1.DB_PropsId);
                        }
                        def = fs.sceneDef;

                        originBlobNames = new List<string>(def.blobs.Count);
                        foreach (var b in def.blobs)
                        {
                            originBlobNames.Add(b.path);
                            b.path = b.hash.ToString();
                        }
                    }

                }
                else
                {
                    var buf = new byte[0x4000];
                    originBlobNames = new List<string>(def.blobs.Count);
                    foreach (var b in def.blobs)
                    {
                        using (var source = p2Storage.OpenEntry(b.path))
                        {
                            if (source != null)
                            {
                                using (var destination = File.Create(Path.Combine(p2FolderPath, b.path.ToString())))
                                {
                                    StreamUtils.Copy(source, destination, buf);
                                }
                            }
                        }
                        originBlobNames.Add(b.path);
                    }
                }

                // replace definition
                string p4path = Path.Combine(p2FolderPath, definition_file_name);
                if (File.Exists(p4path))
                {
                    File.Delete(p4path);
                }
                using (var outs = File.Create(p4path))
                {
                    vim.SceneDef.Serialize(outs, def);
                }
                definition_hash = Hash.file(0, p4path);
                definition_file_name = definition_hash.ToString();
                string p4path1 = Path.Combine(p2FolderPath, definition_file_name);
                if (File.Exists(p4path1))
                {
                    File.Delete(p4path1);
                }
                File.Move(p4path, p4path1);

            }
            catch (Exception e)
            {
                Log.WriteError("convertViewerSceneCloud2to4", e);
                return new ResultInfo(Result.IOError, e.ToString());
            }
            return r;
        }

        private static ResultInfo saveViewerScene4(ralveto.Project prj, bool useLossyCompression)
        {
            while (true)
            {
                try
                {
                    string p4Folder = prj.Prj4_currentBranchFolderPath();
                    vim.FolderStorage p2Storage = null;
                    try
                    {
                        p2Storage = vim.FolderStorage.Open(p4Folder, "scene");
                    }
                    catch (Exception e)
                    {
                        Log.WriteError("INFO: saveViewerScene4", e);
                        p2Storage = null;
                    }

                    return convertViewerScene2to4(
                        prj,
                        p2Storage,
                        false,
                        true,
                        -1,
                        p4Folder,
                        prj.sqliteConnection,
                        prj.currentProjectRev.id,
                        new BelbevikProgressArgs("saveViewerScene4"),
                        useLossyCompression
                    );
                }
                catch (FileNotFoundException e)
                { // when called function is directly who generates the exception
                    Log.WriteError("INFO: saveViewerScene4", e);
                    return ResultInfo.Ok;
                }
                catch (DirectoryNotFoundException)
                {
                    // (WG-4747) during saving viewerscene revision
                    // copy existing main folder
                    var src = Path.Combine(prj.Prj4_FolderPath(), ".scene/viewer/");
                    var dst = Path.Combine(prj.Prj4_currentBranchFolderPath(), ".scene/viewer/");
                    if (Directory.Exists(src))
                    {
                        try
                        {
                            Log.Write("INFO: copy viewer scene from main to branch");
                            ralveto.Utils.DirectoryCopy(src, dst, true);
                        }
                        catch (Exception e)
                        {
                            Log.WriteError("saveViewerScene4.dirCopy", e);
                            return new ResultInfo(Result.IOError, e.ToString());
                        }
                        // repeat to load project
                        continue;
                    }
                    return new ResultInfo(Result.IOError, "Viewer scene folder not found");
                }
            }
        }

        private static ResultInfo convertViewerScene2to4(
            ralveto.Project prj2,
            vim.Storage p2Storage, bool isConvert, bool permanently, int p2CloudRevision,
            string p4Folder,
            SQLite.SQLiteConnection dbc,
            int project_revision_id,
            BelbevikProgressArgs progress,
            bool useLossyCompression
            )
        {
            var r = ResultInfo.Ok;
            vim.ItemsLocation locProps = null;
            var locations = new vim.ItemsLocation[7];

            if (p2Storage == null)
            {
                // properties
                r = getViewerProperties_v4(prj2, ref locProps);
                if (!r.IsSucceeded)
                {
                    return r;
                }
                if (locProps != null)
                {
                    locations[(int)vrcl_db.ContentType.viewer_properties] = locProps;
                }
            }
            else
            {

                // def
                var def = p2Storage.sceneDef;

                // create folder
                try
                {
                    string src = Path.Combine(p4Folder, ".scene/viewer/");
                    if (!Directory.Exists(src))
                    {
                        Directory.CreateDirectory(src);
                    }
                }
                catch (Exception err)
                {
                    Log.WriteError("convertViewerScene2to4.createFolder", err);
                    return new ResultInfo(Result.IOError, err.ToString());
                }

                // save cloud data
                if (!permanently && def.project_location != null)
                {
                    var p = new vrcl_db.Content()
                    {
                        uuid = System.Guid.NewGuid().ToString("N"),
                        project_revision_id = project_revision_id,
                        content_type = vrcl_db.ContentType.scene_desc,
                    };
                    var tp_loc = def.project_location;
                    var project_location = new vim.SceneDescContent()
                    {
                        project_location = new vim.SProjectLocation()
                        {
                            Angle = tp_loc.Angle,
                            NorthSouth = tp_loc.NorthSouth,
                            EastWest = tp_loc.EastWest,
                            Elevation = tp_loc.Elevation,
                        }
                    };
                    p.location = vim.SceneDescContent.SerializeToBytes(project_location);
                    dbc.Insert(p);
                }

                // create names for main-scene zip and data
                string sceneName = "scene";
                ulong hash = 0;
                List<string> originBlobNames = null;
                if (isConvert)
                {
                    if (p2CloudRevision >= 0)
                    {
                        sceneName += p2CloudRevision;
                    }
                    else
                    {
                        sceneName += "0";
                    }
                }
                else
                {
                    sceneName = null;
                }

                if (locProps == null)
                {
                    r = isConvert ? convertViewerProperties2to4(prj2, p2Storage, ref def, p4Folder, ref locProps)
                        : getViewerProperties_v4(prj2, ref locProps);
                    if (!r.IsSucceeded)
                    {
                        return r;
                    }
                }

                if (isConvert && p2CloudRevision >= 0)
                {
                    r = convertViewerSceneCloud2to4(prj2, p2Storage, permanently, ref def, p4Folder,
                        ref sceneName, out hash, out originBlobNames, progress);
                }
                else
                {
                    r = convertViewerSceneTo4(p2Storage, ref def, p4Folder, true, useLossyCompression, ref sceneName, out hash, out originBlobNames, progress);
                }
                if (!r.IsSucceeded)
                {
                    return r;
                }

                try
                {
                    // locations
                    string fullSceneName = Path.Combine(p4Folder, ".scene/viewer/");

                    // prepare cloud flags
                    int cloud_flags = 0;
                    if (isConvert && p2CloudRevision >= 0)
                    {
                        cloud_flags = 2;
                    }
                    // sdef
                    {
                        var sceneLocItems = new vim.ItemsLocation()
                        {
                            items = new List<vim.ItemLocation>()
                        };
                        vim.ItemLocation item = new vim.ItemLocation()
                        {
                            file_name = sceneName,
                            hash = hash,
                            cloud_flags = 1,
                            size = new FileInfo(Path.Combine(fullSceneName, sceneName)).Length
                        };

                        sceneLocItems.items.Add(item);
                        locations[0] = sceneLocItems;
                    }
                    if (locProps != null)
                    {
                        locations[(int)vrcl_db.ContentType.viewer_properties] = locProps;
                    }
                    // blobs
                    for (int i = 0; i < def.blobs.Count; ++i)
                    {
                        var b = def.blobs[i];
                        vrcl_db.ContentType blobContentType = vrcl_db.ContentType.viewer_blob_generic;
                        // load origin name
                        string originName = originBlobNames[i];
                        if (originName.StartsWith("texs_dxt"))
                        {
                            blobContentType = vrcl_db.ContentType.viewer_blob_textures_dxt;
                        }
                        else if (originName.StartsWith("texs_pvrtc"))
                        {
                            blobContentType = vrcl_db.ContentType.viewer_blob_textures_pvrtc;
                        }
                        else if (originName.StartsWith("texs"))
                        {
                            blobContentType = vrcl_db.ContentType.viewer_blob_textures;
                        }
                        else if (originName.StartsWith("lights"))
                        {
                            blobContentType = vrcl_db.ContentType.viewer_blob_lightmaps;
                        }

                        // get locations array
                        var sloc = locations[(int)blobContentType];
                        if (sloc == null)
                        {
                            sloc = new vim.ItemsLocation()
                            {
                                items = new List<vim.ItemLocation>()
                            };
                            locations[(int)blobContentType] = sloc;
                        }
                        long size = 0;
                        var fi = new FileInfo(Path.Combine(fullSceneName, b.path));
                        if (fi.Exists)
                        {
                            size = fi.Length;
                        }
                        sloc.items.Add(new vim.ItemLocation()
                        {
                            file_name = b.path,
                            hash = b.hash,
                            cloud_flags = cloud_flags | (b.format == vim.BlobDef.Format.zlibLossy ? 1 : 0),
                            size = size
                        });
                    }
                }
                catch (Exception err)
                {
                    Log.WriteError("convertViewerScene2to4.collectLocations", err);
                    return new ResultInfo(Result.IOError, err.ToString());
                }
            }

            // save locations
            bool inTransaction = dbc.IsInTransaction;
            try
            {
                if (!inTransaction)
                {
                    dbc.BeginTransaction();
                }
                for (int i = 0; i < locations.Length; ++i)
                {
                    var loc = locations[i];
                    if (loc != null)
                    {
                        var c = new vrcl_db.Content()
                        {
                            uuid = System.Guid.NewGuid().ToString("N"),
                            content_type = (vrcl_db.ContentType)i,
                            location = vim.ItemsLocation.SerializeToBytes(loc),
                            project_revision_id = project_revision_id,
                        };
                        dbc.Insert(c);
                    }
                }
                if (!inTransaction)
                {
                    dbc.Commit();
                }
            }
            catch (Exception e)
            {
                if (!inTransaction)
                {
                    dbc.Rollback();
                }
                Log.WriteError("convertViewerScene2to4.addContentToDB", e);
                return new ResultInfo(Result.IOError, e.ToString());
            }
            return r;
        }

        private static ResultInfo convertViewerSceneTo4(
            vim.Storage storage,
            ref vim.SceneDef def,
            string p4Folder,
            bool saveProperties,
            bool useLossyCompression,
            ref string definition_file_name,
            out ulong definition_hash,
            out List<string> originBlobNames,
            BelbevikProgressArgs progress
            )
        {
            definition_hash = 0;
            originBlobNames = null;

            var basename = "items";
            var texbasename = "texs";
            var lightbasename = "lights";
            var texbasename_dxt = "texs_dxt";
            var texbasename_pvrtc = "texs_pvrtc";

            def.major_version = 1;
            def.minor_version = 1;

            vim.LodDef.Format lod_format = vim.LodDef.Format.compressed;
            vim.ColliderDef.Format collider_format = vim.ColliderDef.Format.compressed;
            if (!useLossyCompression)
            {
                lod_format = vim.LodDef.Format.zlib;
                collider_format = vim.ColliderDef.Format.zlib;
                if (def.major_version == 1 && def.minor_version == 1)
                {
                    def.minor_version = 0;
                }
            }

            const long SCENE_BLOB_SIZE = 70 * 1024 * 1024;
            const long TEXTURE_BLOB_SIZE = 10 * 1024 * 1024;
            const long COLLIDER_BLOB_SIZE = (long)(0.5 * 1024 * 1024 * 1024);

            List<vim.BlobDef> new_blobs = new List<vim.BlobDef>();

            string p4ScenePath = Path.Combine(p4Folder, ".scene/viewer/");
            byte[] copyBuffer = new byte[0x4000];
            FileStream outs = null;
            try
            {
                if (!Directory.Exists(p4ScenePath))
                {
                    Directory.CreateDirectory(p4ScenePath);
                }

                progress.SetValue(0);
                int numTexs = 0, numLights = 0, numDXT = 0, numPVR = 0;
                string filename;
                outs = convertViewerSceneTo4_nextFile(true, null, p4ScenePath, basename, new_blobs, ref numTexs, out filename, copyBuffer);

                foreach (var mesh in def.meshes)
                {
                    if (mesh.lods != null)
                    {
                        foreach (var lod in mesh.lods)
                        {
                            if (lod_format == vim.LodDef.Format.compressed)
                            {
                                convertViewerSceneTo4_lodConvertToMD3(storage, lod, outs, copyBuffer, new_blobs.Count - 1);
                            }
                            else
                            {
                                convertViewerSceneTo4_entryCopy(storage, lod.storage, outs, copyBuffer, new_blobs.Count - 1);
                            }
                        }
                    }
                    if (outs.Position > SCENE_BLOB_SIZE)
                    {
                        outs = convertViewerSceneTo4_nextFile(true, outs, p4ScenePath, basename, new_blobs, ref numTexs, out filename, copyBuffer);
                    }
                }
                progress.SetValue(0.2f);

                // copy tree objects
                if (def.tree_objects != null)
                {
                    convertViewerSceneTo4_entryCopy(storage, def.tree_objects.storage, outs, copyBuffer, new_blobs.Count - 1);
                    if (outs.Position > SCENE_BLOB_SIZE)
                    {
                        outs = convertViewerSceneTo4_nextFile(true, outs, p4ScenePath, basename, new_blobs, ref numTexs, out filename, copyBuffer);
                    }
                }

                // copy tree colliders
                if (def.tree_colliders != null)
                {
                    convertViewerSceneTo4_entryCopy(storage, def.tree_colliders.storage, outs, copyBuffer, new_blobs.Count - 1);
                    if (outs.Position > SCENE_BLOB_SIZE)
                    {
                        outs = convertViewerSceneTo4_nextFile(true, outs, p4ScenePath, basename, new_blobs, ref numTexs, out filename, copyBuffer);
                    }
                }

                // copy objectdescrpdef
                if (saveProperties)
                {
                    foreach (var objDef in def.objectsDescrip)
                    {
                        convertViewerSceneTo4_entryCopy(storage, objDef.storage, outs, copyBuffer, new_blobs.Count - 1);
                        if (outs.Position > SCENE_BLOB_SIZE)
                        {
                            outs = convertViewerSceneTo4_nextFile(true, outs, p4ScenePath, basename, new_blobs, ref numTexs, out filename, copyBuffer);
                        }
                    }
                }

                outs = convertViewerSceneTo4_nextFile(true, outs, p4ScenePath, null, new_blobs, ref numTexs, out filename, copyBuffer);

                progress.SetValue(0.3f);
                // copy colliderdefs
                if (def.colliders.Count > 0)
                {
                    outs = convertViewerSceneTo4_nextFile(true, null, p4ScenePath, basename, new_blobs, ref numTexs, out filename, copyBuffer);

                    foreach (var collider in def.colliders)
                    {
                        if (collider_format == vim.ColliderDef.Format.compressed)
                        {
                            convertViewerSceneTo4_colliderConvertToMD3(storage, collider, outs, copyBuffer, new_blobs.Count - 1);
                        }
                        else
                        {
                            convertViewerSceneTo4_entryCopy(storage, collider.storage, outs, copyBuffer, new_blobs.Count - 1);
                        }
                        if (outs.Position > COLLIDER_BLOB_SIZE)
                        {
                            outs = convertViewerSceneTo4_nextFile(true, outs, p4ScenePath, basename, new_blobs, ref numTexs, out filename, copyBuffer);
                        }
                    }
                    outs = convertViewerSceneTo4_nextFile(true, outs, p4ScenePath, null, new_blobs, ref numTexs, out filename, copyBuffer);
                }

                progress.SetValue(0.4f);
                // copy textures
                numTexs = 0;
                outs = convertViewerSceneTo4_nextFile(false, null, p4ScenePath, texbasename, new_blobs, ref numTexs, out filename, copyBuffer);

                foreach (var texture in def.textures)
                {
                    convertViewerSceneTo4_entryCopy(storage, texture.storage, outs, copyBuffer, new_blobs.Count - 1);
                    if (outs.Position > TEXTURE_BLOB_SIZE)
                    {
                        outs = convertViewerSceneTo4_nextFile(false, outs, p4ScenePath, texbasename, new_blobs, ref numTexs, out filename, copyBuffer);
                    }
                }
                outs = convertViewerSceneTo4_nextFile(false, outs, p4ScenePath, null, new_blobs, ref numTexs, out filename, copyBuffer);

                progress.SetValue(0.5f);
                // copy light maps
                numLights = 0;
                outs = convertViewerSceneTo4_nextFile(false, null, p4ScenePath, lightbasename, new_blobs, ref numLights, out filename, copyBuffer);

                foreach (var texture in def.lightMaps)
                {
                    convertViewerSceneTo4_entryCopy(storage, texture.storage, outs, copyBuffer, new_blobs.Count - 1);
                    if (outs.Position > TEXTURE_BLOB_SIZE)
                    {
                        outs = convertViewerSceneTo4_nextFile(false, outs, p4ScenePath, lightbasename, new_blobs, ref numLights, out filename, copyBuffer);
                    }
                }
                outs = convertViewerSceneTo4_nextFile(false, outs, p4ScenePath, null, new_blobs, ref numLights, out filename, copyBuffer);

                progress.SetValue(0.6f);
                // copy dxt textures
                if (def.textures_dxt != null)
                {
                    numDXT = 0;

                    outs = convertViewerSceneTo4_nextFile(false, null, p4ScenePath, texbasename_dxt, new_blobs, ref numDXT, out filename, copyBuffer);

                    foreach (var texture in def.textures_dxt)
                    {
                        convertViewerSceneTo4_entryCopy(storage, texture.storage, outs, copyBuffer, new_blobs.Count - 1);
                        if (outs.Position > TEXTURE_BLOB_SIZE)
                        {
                            outs = convertViewerSceneTo4_nextFile(false, outs, p4ScenePath, texbasename_dxt, new_blobs, ref numDXT, out filename, copyBuffer);
                        }
                    }
                    outs = convertViewerSceneTo4_nextFile(false, outs, p4ScenePath, null, new_blobs, ref numDXT, out filename, copyBuffer);
                }
                progress.SetValue(0.7f);
                // copy pvrtc textures
                if (def.textures_pvrtc != null)
                {
                    numPVR = 0;

                    outs = convertViewerSceneTo4_nextFile(false, null, p4ScenePath, texbasename_pvrtc, new_blobs, ref numPVR, out filename, copyBuffer);

                    foreach (var texture in def.textures_pvrtc)
                    {
                        convertViewerSceneTo4_entryCopy(storage, texture.storage, outs, copyBuffer, new_blobs.Count - 1);
                        if (outs.Position > TEXTURE_BLOB_SIZE)
                        {
                            outs = convertViewerSceneTo4_nextFile(false, outs, p4ScenePath, texbasename_pvrtc, new_blobs, ref numPVR, out filename, copyBuffer);
                        }
                    }
                    outs = convertViewerSceneTo4_nextFile(false, outs, p4ScenePath, null, new_blobs, ref numPVR, out filename, copyBuffer);
                }
                progress.SetValue(0.9f);
                // rename all blobs based on hash
                originBlobNames = new List<string>(new_blobs.Count);
                foreach (var blob in new_blobs)
                {
                    string fn = Path.Combine(p4ScenePath, blob.hash.ToString());
                    if (File.Exists(fn))
                    {
                        File.Delete(fn);
                    }
                    File.Move(Path.Combine(p4ScenePath, blob.path), fn);

                    originBlobNames.Add(blob.path);
                    blob.path = blob.hash.ToString();
                }
                def.blobs = new_blobs;

                bool fixFilename = false;

                if (string.IsNullOrEmpty(definition_file_name))
                {
                    definition_file_name = Guid.NewGuid().ToString("N");
                    fixFilename = true;
                }

                var finalpath = Path.Combine(p4ScenePath, definition_file_name);
                using (var dds = File.Create(finalpath))
                {
                    vim.SceneDef.Serialize(dds, def);
                }
                // calc scene hash
                definition_hash = Hash.file(0, finalpath, -1, copyBuffer);
                if (fixFilename)
                {
                    var n = definition_hash.ToString();

                    var path1 = Path.Combine(p4ScenePath, n);
                    if (!File.Exists(path1))
                    {
                        File.Move(finalpath, path1);
                    }
                    definition_file_name = n;
                }

                progress.SetValue(1f);
            }
            catch (Exception e)
            {
                try
                { outs.Close(); }
                catch { }
                try
                {
                    Directory.Delete(p4ScenePath, true);
                }
                catch { }
                Log.WriteError("convertViewerSceneTo4", e);
                return new ResultInfo(Result.IOError, e.ToString());
            }
            return ResultInfo.Ok;
        }

        private static FileStream convertViewerSceneTo4_nextFile(bool cloud_compress, FileStream currentFileStream, string fileNamePrefix, string blobName, List<vim.BlobDef> blobs, ref int blobIndex, out string fileName, byte[] buff)
        {
            return convertViewerSceneTo4_nextFile(cloud_compress, currentFileStream, fileNamePrefix, blobName, string.Empty, blobs, ref blobIndex, out fileName, buff);
        }
        // when blobName = null, closing all new files and skip creating new file
        private static FileStream convertViewerSceneTo4_nextFile(
            bool cloud_compress,
            FileStream currentFileStream,
            string fileNamePrefix,
            string blobName,
            string fileNameSuffix,
            List<vim.BlobDef> blobs,
            ref int blobIndex,
            out string blobNameN,
            byte[] buff)
        {
            // close current file
            if (currentFileStream != null)
            {
                // when position == 0, current file is still empty - delete it
                bool deleteEmptyFile = currentFileStream.Position == 0;
                currentFileStream.Close();
                var bd = blobs[blobs.Count - 1];

                if (deleteEmptyFile)
                {
                    // empty - remove again
                    blobs.RemoveAt(blobs.Count - 1);
                    try
                    {
                        File.Delete(fileNamePrefix + bd.path);
                    }
                    catch { }
                }
                else
                {
                    // not empty file - calc hash
                    bd.hash = Hash.file(0, Path.Combine(fileNamePrefix, bd.path + fileNameSuffix));
                }
            }

            // optional - don't return new stream
            if (blobName == null)
            {
                blobNameN = null;
                return null;// handle next stream as old one closed/completed
            }

            // make new stream
            blobNameN = blobName + blobIndex++;
            var bd1 = new vim.BlobDef()
            {
                path = blobNameN,
                format = cloud_compress ? vim.BlobDef.Format.zlibLossy : vim.BlobDef.Format.zlib
            };
            blobs.Add(bd1);
            var fn = Path.Combine(fileNamePrefix, blobNameN + fileNameSuffix);
            return File.Create(fn);
        }

        private static void convertViewerSceneTo4_entryCopy(vim.Storage storage,
            vim.StorageDef st, Stream to, byte[] buff, int blob_index)
        {
            var offset0 = to.Position;


            var bd = storage.sceneDef.blobs[st.blob_index];
            var p2bPath = bd.path;
            var offset = st.offset;
            var rem = st.lenght;
            using (Stream ss = storage.OpenEntry(p2bPath))
            {
                ss.Position = offset;
                while (rem > 0)
                {
                    int c = buff.Length;
                    if (c > rem)
                    {
                        c = (int)rem;
                    }

                    var ret = ss.Read(buff, 0, c);
                    if (ret != c)
                    {
                        throw new IOException(string.Format("'{2}' : bytes readed({0}) != count required({1})",
                            ret, c, p2bPath));
                    }

                    to.Write(buff, 0, c);
                    rem -= c;
                }
            }

            // (WG-3517) remap Stream offset and blob index to match single file data
            st.offset = offset0;
            st.blob_index = blob_index;
        }

        static void convertViewerSceneTo4_copy(
            BinaryReader from, BinaryWriter to, long length, byte[] buff)
        {
            while (length > 0)
            {
                int c = buff.Length;
                if (c > length)
                {
                    c = (int)length;
                }

                var ret = from.Read(buff, 0, c);
                if (ret != c)
                {
                    throw new IOException(string.Format("convertViewerSceneTo4_copy : bytes readed({0}) != count required({1})",
                        ret, c));
                }

                to.Write(buff, 0, c);
                length -= c;
            }
        }

        static UInt16 convertViewerSceneTo4_MD3_encodenormal(float n0, float n1, float n2)
        {
            int lat, lng;

            if (n0 == 0 && n1 == 0)
            {
                if (n2 > 0.0f)
                {
                    lat = 0;
                    lng = 0;
                }
                else
                {
                    lat = 0;
                    lng = 128;
                }
            }
            else
            {
                lat = (int)(System.Math.Atan2(n1, n0) * (255.0 / (System.Math.PI * 2)));
                lng = (int)(System.Math.Acos(n2) * (255.0 / (System.Math.PI * 2)));
            }
            return (UInt16)(((lat & 255) << 8) | (lng & 255));
        }

        static UInt16 convertViewerSceneTo4_MD3_encodetangent(float n0, float n1, float n2, float n3)
        {
            int lat, lng;

            if (n0 == 0 && n1 == 0)
            {
                if (n2 > 0.0f)
                {
                    lat = 0;
                    lng = 0;
                }
                else
                {
                    lat = 0;
                    lng = 128;
                }
            }
            else
            {
                lat = (int)(System.Math.Atan2(n1, n0) * (128.0 / (System.Math.PI * 2)));
                lng = (int)(System.Math.Acos(n2) * (255.0 / (System.Math.PI * 2)));
            }
            return (UInt16)(((lat & 127) << 8) | (lng & 255)
                | (n3 < 0.0f ? 0x8000 : 0)
                );
        }

        private static void convertViewerSceneTo4_lodConvertToMD3(vim.Storage storage, vim.LodDef lod,
            Stream toStream, byte[] buff, int blob_index)
        {
            if (lod.format != vim.LodDef.Format.zlib)
            {
                convertViewerSceneTo4_entryCopy(storage, lod.storage, toStream, buff, blob_index);
            }
            else
            {
                var st = lod.storage;

                var offset0 = toStream.Position;


                var bd = storage.sceneDef.blobs[st.blob_index];
                var p2bPath = bd.path;
                var offset = st.offset;
                using (Stream from = storage.OpenEntry(p2bPath))
                {
                    BinaryReader r = new BinaryReader(from);
                    BinaryWriter w = new BinaryWriter(toStream);
                    from.Position = offset;
                    int vertexCount = lod.verticesCount;
                    float[] verts = new float[3 * vertexCount];
                    for (int i = 0; i < 3 * vertexCount; i++)
                    {
                        verts[i] = r.ReadSingle();
                    }

                    // WG-3565 : decrease vertex position quantization to fit Evvirel renderer
                    var unit = ushort.MaxValue;

                    var scales = new float[3];
                    var translates = new float[3];
                    var mins = new float[3];
                    var deltas = new float[3];
                    var scale_vs = new float[3];

                    for (int i = 0; i < 3; ++i)
                    {
                        mins[i] = deltas[i] = verts[i];
                    }
                    int vertsLen = verts.Length / 3;
                    {
                        int k = 3;

                        for (int i = 1; i < vertsLen; ++i)
                        {
                            for (int j = 0; j < 3; ++j)
                            {
                                {
                                    deltas[j] = System.Math.Max(deltas[j], verts[k]);
                                    mins[j] = System.Math.Min(mins[j], verts[k]);
                                }
                                k++;
                            }
                        }

                        {
                            for (int j = 0; j < 3; ++j)
                            {
                                scales[j] = (deltas[j] - mins[j]) * (1f / unit);
                                translates[j] = mins[j];
                                scale_vs[j] = scales[j] == 0 ? 0 : 1.0f / scales[j];
                            }
                        }
                    }

                    for (int i = 0; i < 3; ++i)
                    {
                        w.Write(scales[i]);
                    }
                    for (int i = 0; i < 3; ++i)
                    {
                        w.Write(translates[i]);
                    }
                    int p = 0;
                    for (int i = 0; i < vertsLen; ++i)
                    {
                        for (int j = 0; j < 3; ++j)
                        {
                            var v = verts[p++];
                            v = (v - translates[j]) * scale_vs[j];
                            v = (float)System.Math.Floor(v + 0.5f); // roundf
                            v = v < 0 ? 0 : (v > unit ? unit : v);
                            ushort vi = (ushort)v;
                            w.Write(vi);
                        }
                    }

                    if (lod.exist_colors)
                    {
                        long len = 3 * vertexCount;
                        convertViewerSceneTo4_copy(r, w, len, buff);
                    }
                    if (lod.exist_uv1)
                    {
                        long len = 8 * vertexCount;
                        convertViewerSceneTo4_copy(r, w, len, buff);
                    }
                    if (lod.exist_uv2)
                    {
                        var unit_uv = (1 << 12) - 1;
                        for (int j = 0; j < 2 * vertexCount; ++j)
                        {
                            var v = r.ReadSingle();
                            v = (float)System.Math.Floor(v * unit_uv + 0.5f); // roundf
                            v = v < 0 ? 0 : (v > unit_uv ? unit_uv : v);
                            ushort vs = (ushort)v;
                            w.Write(vs);
                        }
                    }
                    if (lod.exist_normals)
                    {
                        for (int n = 0; n < vertexCount; ++n)
                        {
                            var n0 = r.ReadSingle();
                            var n1 = r.ReadSingle();
                            var n2 = r.ReadSingle();
                            ushort ni = convertViewerSceneTo4_MD3_encodenormal(n0, n1, n2);
                            w.Write(ni);
                        }
                    }
                    if (lod.exist_tangents)
                    {
                        for (int n = 0; n < vertexCount; ++n)
                        {
                            var n0 = r.ReadSingle();
                            var n1 = r.ReadSingle();
                            var n2 = r.ReadSingle();
                            var n3 = r.ReadSingle();
                            ushort ni = convertViewerSceneTo4_MD3_encodetangent(n0, n1, n2, n3);
                            w.Write(ni);
                        }
                    }
                    for (int si = 0; si < lod.surfaces.Count; ++si)
                    {
                        var s = lod.surfaces[si];
                        var sn = s.indicesCount;
                        long len = 2 * sn;
                        convertViewerSceneTo4_copy(r, w, len, buff);
                    }
                    if (lod.exist_lights)
                    {
                        long len = 4 * vertexCount;
                        convertViewerSceneTo4_copy(r, w, len, buff);
                    }
                    w.Flush();
                }
                st.offset = offset0;
                st.blob_index = blob_index;
                st.lenght = toStream.Position - offset0;

                lod.format = vim.LodDef.Format.compressed;
            }
        }

        private static void convertViewerSceneTo4_colliderConvertToMD3(vim.Storage storage, vim.ColliderDef collider, Stream toStream, byte[] buff, int blob_index)
        {
            if (collider.format != vim.ColliderDef.Format.zlib)
            {
                convertViewerSceneTo4_entryCopy(storage, collider.storage, toStream, buff, blob_index);
            }
            else
            {
                var st = collider.storage;

                var offset0 = toStream.Position;


                var bd = storage.sceneDef.blobs[st.blob_index];
                var p2bPath = bd.path;
                var offset = st.offset;
                var lenToCopy = st.lenght;
                using (Stream from = storage.OpenEntry(p2bPath))
                {
                    BinaryReader r = new BinaryReader(from);
                    BinaryWriter w = new BinaryWriter(toStream);
                    from.Position = offset;
                    int vertexCount = collider.verticesCount;
                    float[] verts = new float[3 * vertexCount];
                    for (int i = 0; i < 3 * vertexCount; i++)
                    {
                        verts[i] = r.ReadSingle();
                    }

                    // WG-3565 : decrease vertex position quantization to fit Evvirel renderer
                    var unit = ushort.MaxValue;

                    var scales = new float[3];
                    var translates = new float[3];
                    var mins = new float[3];
                    var scale_vs = new float[3];

                    var maxs = new float[3];
                    for (int i = 0; i < 3; ++i)
                    {
                        maxs[i] = mins[i] = verts[i];
                    }
                    int vertsLen = verts.Length / 3;
                    {
                        int k = 3;

                        for (int i = 1; i < vertsLen; ++i)
                        {
                            for (int j = 0; j < 3; ++j)
                            {
                                {
                                    mins[j] = System.Math.Min(mins[j], verts[k]);
                                    maxs[j] = System.Math.Max(maxs[j], verts[k]);
                                }
                                k++;
                            }
                        }

                        {
                            for (int j = 0; j < 3; ++j)
                            {
                                scales[j] = (maxs[j] - mins[j]) * (1f / unit);
                                translates[j] = mins[j];
                                scale_vs[j] = scales[j] == 0 ? 0 : 1.0f / scales[j];
                            }
                        }
                    }

                    for (int i = 0; i < 3; ++i)
                    {
                        w.Write(scales[i]);
                    }
                    for (int i = 0; i < 3; ++i)
                    {
                        w.Write(translates[i]);
                    }
                    int p = 0;
                    for (int i = 0; i < vertsLen; ++i)
                    {
                        for (int j = 0; j < 3; ++j)
                        {
                            var v = verts[p++];
                            v = (v - translates[j]) * scale_vs[j];
                            v = (float)System.Math.Floor(v + 0.5f); // roundf
                            v = v < 0 ? 0 : (v > unit ? unit : v);
                            ushort vi = (ushort)v;
                            w.Write(vi);
                        }
                    }

                    lenToCopy -= 12 * vertexCount; // size of converted vertices - new size [12 bytes] - old size [16 bytes]

                    for (int si = 0; si < collider.surfaces.Count; ++si)
                    {
                        var s = collider.surfaces[si];
                        var sn = s.indicesCount;
                        long len = 2 * sn;
                        convertViewerSceneTo4_copy(r, w, len, buff);
                        lenToCopy -= len;
                    }
                    if (lenToCopy > 0)
                    {
                        convertViewerSceneTo4_copy(r, w, lenToCopy, buff);
                    }

                    w.Flush();
                }
                st.offset = offset0;
                st.blob_index = blob_index;
                st.lenght = toStream.Position - offset0;

                collider.format = vim.ColliderDef.Format.compressed;
            }
        }

        private static ResultInfo convertMarkers2to4(ralveto.Project prj2)
        {
            if (!prj2.IsLocal)
            {
                // not implemented for cloud project
                return ResultInfo.Ok;
            }

            var markCache = new vim.MarkerAPI.Cache();
            markCache.OpenProjectZIP(prj2.GetProjectReference(), prj2, true);
            // COPY files
            markCache.CopyToFolder(prj2.GetProjectReference().FolderName);
            markCache.CloseProject();

            return ResultInfo.Ok;
        }

        private static bool ToLocationType(ralveto.Project.FileType t, out ralveto.Project.LocationType pt)
        {
            switch (t)
            {
                case ralveto.Project.FileType.image:
                    {
                        pt = ralveto.Project.LocationType.video_image;
                        return true;
                    }
                case ralveto.Project.FileType.track:
                    {
                        pt = ralveto.Project.LocationType.video_link;
                        return true;
                    }
                default:
                    pt = ralveto.Project.LocationType.video_file;
                    return false;
            }
        }

        private static void copyItem(Stream src,
            string p4Folder, string name, ralveto.Project.FileType type, bool preview)
        {
            if (src == null)
            {
                return;
            }
            string toPathAbs = Path.Combine(p4Folder, ralveto.Project.MakeItemPath(type, name, preview));
            ralveto.Utils.EnsureDirectory(toPathAbs);
            using (var dest = File.Create(toPathAbs))
            {
                StreamUtils.Copy(src, dest, new byte[0x10000]);
            }
        }

        public static ulong CopyAndCalcHash(Stream source, Stream destination, byte[] buffer)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (buffer.Length < 128)
            {
                throw new ArgumentException("Buffer is too small", "buffer");
            }

            bool copying = true;
            ulong hash = 0;
            while (copying)
            {
                int bytesRead = source.Read(buffer, 0, buffer.Length);
                if (bytesRead > 0)
                {
                    destination.Write(buffer, 0, bytesRead);
                    hash = Hash.incLong(hash, buffer, bytesRead);
                }
                else
                {
                    destination.Flush();
                    copying = false;
                }
            }
            return hash;
        }

        public static string makeRevisionString(string name, int revision)
        {
            return name + (revision > 0 ? revision.ToString() : "0");
        }


        private static string findDocIdByName(string name)
        {
            return name;
        }

        static ResultInfo convertSheet(
            ralveto.Project prj2, int p2CloudRevision, string p4Folder, int cadscene_id,
            int project_revision_id, SQLite.SQLiteConnection dbc, vim.SSheet sheetDesc, List<string> path)
        {
            int cloud_flags = 0;
            if (p2CloudRevision >= 0)
            {
                cloud_flags = 2;
            }

            var item = new vrcl_db.DocumentPart();
            item.uuid = Guid.NewGuid().ToString("N");
            item.external_uuid = sheetDesc.guid;
            item.document_id = cadscene_id;
            item.type = vrcl_db.DocumentPartType.cad;
            item.created_project_revision_id = project_revision_id;
            dbc.Insert(item);

            prj2.getItemInfoByGuid(sheetDesc.id.ToString(), ralveto.Project.FileType.sheet, out var sheetItemInfo);

            var path_content = new vrcl_db.DocumentPartContent();
            path_content.uuid = Guid.NewGuid().ToString("N");
            path_content.document_part_id = item.id;
            path_content.project_revision_id = project_revision_id;
            path_content.type = vrcl_db.DocumentContentType.path;
            path_content.location = vim.PathLocation.SerializeToBytes(new vim.PathLocation() { items = path });

            var content = new vrcl_db.DocumentPartContent();
            content.uuid = Guid.NewGuid().ToString("N");
            content.document_part_id = item.id;
            content.project_revision_id = project_revision_id;
            content.type = vrcl_db.DocumentContentType.location_file;
            content.sub_type = vrcl_db.DocumentContentSubType.sheet_desc;


            sheetDesc.owningSourceId = findDocIdByName(sheetDesc.owningSourceId);

            var sloc = new vim.SheetLocation()
            {
                file_name = sheetDesc.id.ToString(),
                sheet = sheetDesc,
                items = vim.ItemLocation.CreateEmptyList(2),
            };

            ralveto.Project.FileType type = ralveto.Project.FileType.sheet;
            string p2ItemPath = null;
            DateTime p2localtime;
            Stream body_in = null;

            // copy sheet
            {
                p2ItemPath = ralveto.Project.MakeItemPath(type, sheetDesc.id.ToString(), false);
                body_in = prj2.GetItemStream(p2ItemPath, out p2localtime, ralveto.Project.FileType.unknown, false);
                // retry for old name
                if (body_in == null)
                {
                    p2ItemPath = ralveto.Project.MakePath(type, sheetDesc.id.ToString());
                    body_in = prj2.GetItemStream(p2ItemPath, out p2localtime, ralveto.Project.FileType.unknown, false);
                }

                {
                    copyItem(body_in, p4Folder, sloc.file_name,
                        type, false);

                    var preview_sIn = prj2.GetPreviewStream(sheetDesc.id.ToString(), type);
                    copyItem(preview_sIn, p4Folder, sloc.file_name,
                        type, true);

                    sloc.items[0].cloud_flags = cloud_flags;
                    sloc.items[1].cloud_flags = cloud_flags;
                    content.location = vim.SheetLocation.SerializeToBytes(sloc);
                    if (body_in != null)
                    {
                        body_in.Dispose();
                    }
                    if (preview_sIn != null)
                    {
                        preview_sIn.Dispose();
                    }
                }
            }

            dbc.Insert(path_content);
            dbc.Insert(content);
            return new ResultInfo(Result.Ok);
        }

        static ResultInfo traverseSheets(vim.SSheets sheets, List<string> fullName,
            Func<vim.SSheet, List<string>, ResultInfo> action)
        {
            if (fullName == null)
            {
                fullName = new List<string>();
            }
            if (sheets.documents != null)
            {
                foreach (var d in sheets.documents)
                {
                    if (!_docsTransforms.ContainsKey(d.id))
                    {
                        _docsTransforms.Add(d.id, d.transform);
                    }
                }
            }
            if (!string.IsNullOrEmpty(sheets.nodeName))
            {
                fullName.Add(sheets.nodeName);
            }
            {
                foreach (var sheets1 in sheets.nodes)
                {
                    traverseSheets(sheets1, fullName, action);
                }
            }
            {
                foreach (var sheet in sheets.sheets)
                {
                    var path1 = new List<string>(fullName);
                    var r = action(sheet, path1);
                    if (r.res != Result.Ok)
                    {
                        return r;
                    }
                }
            }
            return default(ResultInfo);
        }


        private static ResultInfo convertMiscfilesRev2to4(ralveto.Project prj2, int p2CloudRevision,
            string p4Folder, int project_revision_id, int cadscene_id, SQLite.SQLiteConnection dbc,
            BelbevikProgressArgs progress)
        {
            var types = new ralveto.Project.FileType[]
            {
                ralveto.Project.FileType.image,
                ralveto.Project.FileType.track,
                ralveto.Project.FileType.sheet,
                ralveto.Project.FileType.view,
            };
            var step = 1f / types.Length;
            DateTime lastModified;
            int cloud_flags = 0;
            if (p2CloudRevision >= 0)
            {
                cloud_flags = 2;
            }
            try
            {
                dbc.BeginTransaction();
                foreach (var type in types)
                {
                    var isMedia = ToLocationType(type, out var type2);
                    var progress1 = progress.Child(step);
                    var list = prj2.GetFilesList(type);
                    if (type == ralveto.Project.FileType.image)
                    {
                        // legacy option : find out if first image is original scene.jpg
                        list.Add(prj2.GetSceneName() + ".jpg");
                    }
                    vim.SSheets sheets = null;
                    if (type == ralveto.Project.FileType.sheet)
                    {
                        if (list.Count > 0)
                        {
                            // load sheet descriptions
                            var sheetDescPath = ralveto.Project.MakePath(ralveto.Project.FileType.sheet, vim.SSheet.SHEETS_DESC_FILE);
                            var r0 = new ResultInfo();
                            using (var st = prj2.GetItemStream(sheetDescPath, out lastModified, ralveto.Project.FileType.unknown, false))
                            {
                                if (st != null)
                                {
                                    sheets = vim.SSheets.Deserialize(st);
                                    // note: traverseSheets will gather _docsTransforms data
                                    var r1 = traverseSheets(sheets, new List<string>() { "Converted sheets" }, (sheet, path) =>
                                    {
                                        path.Add(sheet.GetName());
                                        return convertSheet(prj2, p2CloudRevision, p4Folder, cadscene_id,
                                            project_revision_id, dbc, sheet, path
                                            );
                                    });
                                    if (r1.res != (int)Result.Ok)
                                    {
                                        dbc.Rollback();
                                        return r1;
                                    }
                                }
                            }
                        }
                        progress1.SetValue(1f);
                    }
                    else
                    {
                        foreach (var p2path in list)
                        {
                            var p2path0 = p2path;
                            var guid = Path.GetFileName(p2path0);
                            var type1 = type;
                            progress1.Increment(1f / list.Count);

                            if (type1 == ralveto.Project.FileType.image && p2path == list[list.Count - 1])
                            {
                                // this is project loader scene image
                                type2 = ralveto.Project.LocationType.video_file;
                                type1 = ralveto.Project.FileType.unknown;
                            }

                            prj2.getItemInfoByGuid(guid, type1, out var p2desc);

                            var document = new vrcl_db.Document();
                            document.uuid = Guid.NewGuid().ToString("N");
                            document.external_uuid = Guid.NewGuid().ToString("N");
                            document.created_project_revision_id = project_revision_id;

                            var content = new vrcl_db.DocumentContent();
                            content.uuid = Guid.NewGuid().ToString("N");
                            {
                                content.project_revision_id = project_revision_id;
                                content.type = vrcl_db.DocumentContentType.path;
                                content.location = vim.PathLocation.SerializeToBytes(new vim.PathLocation() { items = new List<string>(1) { p2desc.title } });
                            }

                            var content1 = new vrcl_db.DocumentContent();
                            content1.uuid = Guid.NewGuid().ToString("N");
                            content1.project_revision_id = project_revision_id;
                            content1.type = vrcl_db.DocumentContentType.location_file;
                            Stream src;
                            Stream src_preview;

                            if (isMedia && type2 == ralveto.Project.LocationType.video_file)
                            {
                                // no need to save data to scenestorage
                                src = prj2.GetLocalPreviewStream();
                                src_preview = prj2.GetLocalPreviewSmallStream();
                            }
                            else
                            {
                                src = prj2.GetItemStream(p2path, out lastModified, type, false);
                                src_preview = prj2.GetPreviewStream(p2path, type);
                            }

                            if (isMedia)
                            {
                                if (src == null || src_preview == null)
                                {
                                    Log.Write("convertMiscfilesRev2to4 : {0}.{1} : some of streams is null", type1, guid);
                                    continue;
                                }
                                switch (type2)
                                {
                                    case ralveto.Project.LocationType.video_file:
                                        {
                                            var imgLocation = vim.ItemsLocation.CreateEmpty(1);
                                            imgLocation.items[0].file_name = Guid.NewGuid().ToString("N") + ".jpg";
                                            imgLocation.items[0].cloud_flags = 0;
                                            copyItem(src_preview, p4Folder, ".thumb/" + imgLocation.items[0].file_name,
                                                type1, false);

                                            // no document for project preview
                                            document = null;

                                            var content0 = new vrcl_db.Content()
                                            {
                                                uuid = Guid.NewGuid().ToString("N"),
                                                content_type = vrcl_db.ContentType.document_preview,
                                                location = vim.ItemsLocation.SerializeToBytes(imgLocation),
                                                project_revision_id = project_revision_id,
                                            };
                                            dbc.Insert(content0);
                                            break;
                                        }
                                    case ralveto.Project.LocationType.video_image:
                                        {
                                            document = null;
                                            break;
                                        }
                                    case ralveto.Project.LocationType.video_link:
                                        {
                                            document.type = vrcl_db.DocumentType.video;
                                            var loc = new vim.TrackLocation()
                                            {
                                                file_name = p2path0,
                                                items = vim.ItemLocation.CreateEmptyList(3),
                                            };
                                            loc.items[0].cloud_flags = cloud_flags;
                                            loc.items[1].cloud_flags = cloud_flags;
                                            loc.items[2].cloud_flags = cloud_flags;
                                            copyItem(src, p4Folder, loc.file_name, type1, false);
                                            if (!src.CanSeek)
                                            {
                                                src.Dispose();
                                                src = prj2.GetItemStream(p2path, out lastModified, type, false);
                                            }
                                            string tmp1;
                                            loc.durationMS = ralveto.Project.tryGetTrackDuration(src, out tmp1);
                                            loc.firstFrame = tmp1;
                                            copyItem(src_preview, p4Folder, loc.file_name, type1, true);
                                            if (src != null)
                                            {
                                                src.Dispose();
                                            }
                                            src = prj2.GetItemStream(p2path, out lastModified, ralveto.Project.FileType.track_meta, false);
                                            copyItem(src, p4Folder, loc.file_name, ralveto.Project.FileType.track_meta, false);
                                            content1.location = vim.TrackLocation.SerializeToBytes(loc);
                                            break;
                                        }
                                }
                            }
                            else if (type1 == ralveto.Project.FileType.view)
                            {
                                vim.SViewPoint svp;
                                try
                                {
                                    svp = vim.SViewPoint.Deserialize(src);
                                }
                                catch
                                {
                                    if (src != null)
                                    {
                                        src.Dispose();
                                    }
                                    if (src_preview != null)
                                    {
                                        src_preview.Dispose();
                                    }
                                    continue;
                                }
                                // skip viewpoints not changed by user
                                if (!svp.changedByUser)
                                {
                                    if (src != null)
                                    {
                                        src.Dispose();
                                    }
                                    if (src_preview != null)
                                    {
                                        src_preview.Dispose();
                                    }
                                    continue;
                                }
                                document.external_uuid = svp.guid;
                                document.type = vrcl_db.DocumentType.v1_view;
                                content.location = vim.PathLocation.SerializeToBytes(new vim.PathLocation() { items = new List<string>(1) { svp.name } });

                                content1.location = vim.SViewPoint.SerializeToBytes(svp);
                            }
                            if (src != null)
                            {
                                src.Dispose();
                            }
                            if (src_preview != null)
                            {
                                src_preview.Dispose();
                            }
                            if (document != null)
                            {
                                dbc.Insert(document);
                                content.document_id = document.id;
                                dbc.Insert(content);

                                content1.document_id = document.id;
                                dbc.Insert(content1);
                            }
                        }
                        progress1.SetValue(1f);
                    }
                }
                dbc.Commit();
            }
            catch (Exception r)
            {
                dbc.Rollback();
                return new ResultInfo(Result.IOError, r.ToString());
            }
            return new ResultInfo(Result.Ok);
        }

        private static void traverseVimeds(vim.VimedSceneDesc desc, vim.VimedTreeNode node,
            Func<vim.VimedSceneDesc, int> func)
        {
            if (desc == null)
            {
                return;
            }

            node.source_id = desc.source_id;
            node.vimed_id = desc.scene_id;
            node.ref_scene_id = desc.ref_scene_id;
            node.index = func(desc);
            node.transform = desc.transform;
            node.aabb = desc.aabb;

            if (!string.IsNullOrEmpty(desc.source_id))
            {
                var dn = Path.GetFileName(desc.source_id);

                if (_docsTransforms.TryGetValue(dn, out var transform))
                {
                    node.transform = transform;
                }
            }

            node.childs = new List<vim.VimedTreeNode>();

            foreach (var desc1 in desc.linked_scenes)
            {
                var node1 = new vim.VimedTreeNode();
                node.childs.Add(node1);
                traverseVimeds(desc1, node1, func);
            }
        }

        private static ResultInfo convertEditorRev2to4(
            ralveto.Project prj2,
            bool permanently,
            int p2CloudRevision,
            string p4Folder,
            int project4_revision_id,
            out int document_id,
            SQLite.SQLiteConnection dbc,
            out vim.ProjectDef projectDef, BelbevikProgressArgs progress
            )
        {
            document_id = 0;
            int cloud_flags = 0;
            if (p2CloudRevision >= 0)
            {
                cloud_flags = 2;
            }
            DateTime localTime = default(DateTime);
            try
            {
                dbc.BeginTransaction();

                // project file
                projectDef = new vim.ProjectDef()
                {
                    project_path = p4Folder,
                    prms = ToProjectDefPrms(prj2, p2CloudRevision),
                };

                ulong st_hash = 0;
                var st_buf = new byte[0x10000];
                string revString = makeRevisionString(string.Empty, p2CloudRevision);
                // edit vim contents
                foreach (var type in new vrcl_db.ContentType[]
                {
                    vrcl_db.ContentType.viewer_settings,
                    vrcl_db.ContentType.viewer_skybox_panorama,
                    vrcl_db.ContentType.viewer_watermark,
                })
                {
                    string asset_name = null;
                    switch (type)
                    {
                        case vrcl_db.ContentType.viewer_settings:
                            asset_name = ".vzr/settings";
                            break;
                        case vrcl_db.ContentType.viewer_skybox_panorama:
                            asset_name = ".sky/panorama";
                            break;
                        case vrcl_db.ContentType.viewer_watermark:
                            asset_name = "watermark";
                            break;
                    }

                    using (var src = prj2.GetFileStream(asset_name, out localTime, false, null))
                    {
                        if (src != null)
                        {
                            string relPath = asset_name;
                            string target_path = Path.Combine(p4Folder, relPath);
                            ralveto.Utils.EnsureDirectory(target_path);
                            using (var dest = File.Create(target_path))
                            {
                                StreamUtils.Copy(src, dest, new byte[0x10000]);
                            }
                            var loc = ralveto.Utils.LocalItemLocation(relPath, p4Folder, null);
                            switch (type)
                            {
                                case vrcl_db.ContentType.viewer_settings:
                                    projectDef.prms.settings_file = loc.file_name;
                                    projectDef.prms.settings_full_path = Path.Combine(p4Folder, loc.file_name);
                                    break;
                                case vrcl_db.ContentType.viewer_skybox_panorama:
                                    projectDef.prms.skybox_file = loc.file_name;
                                    projectDef.prms.skybox_full_path = Path.Combine(p4Folder, loc.file_name);
                                    break;
                                case vrcl_db.ContentType.viewer_watermark:
                                    projectDef.prms.watermark_file = loc.file_name;
                                    projectDef.prms.watermark_full_path = Path.Combine(p4Folder, loc.file_name);
                                    break;
                            }
                        }
                    }
                }

                if (permanently && OnEditorSplitVimed != null)
                {
                    string vimedPath = null;
                    bool splitVimed = true;
                    if (p2CloudRevision >= 0)
                    {
                        splitVimed = prj2.Params.viewerRevision <= prj2.Params.vimedRevision;
                    }
                    if (splitVimed)
                    {
                        using (var src = prj2.GetFileStream("scene.vimed", out localTime, false, null))
                        {
                            splitVimed = src != null;
                            if (splitVimed)
                            {
                                vimedPath = Path.Combine(p4Folder, ".vimed");
                                using (var dest = File.Create(vimedPath))
                                {
                                    StreamUtils.Copy(src, dest, new byte[0x10000]);
                                }
                            }
                        }
                    }
                    if (splitVimed)
                    {
                        OnEditorSplitVimed(vimedPath, projectDef);
                        try
                        {
                            if (File.Exists(vimedPath))
                            {
                                File.Delete(vimedPath);
                            }
                        }
                        catch { }
                        SaveProjectInfo(dbc, p4Folder, projectDef, prj2, project4_revision_id, revString, out document_id, true);
                    }
                    else
                    {
                        var d = new vrcl_db.Document();
                        d.uuid = Guid.NewGuid().ToString("N");
                        d.external_uuid = Guid.NewGuid().ToString("N");
                        d.type = vrcl_db.DocumentType.cadscene;
                        d.created_project_revision_id = project4_revision_id;
                        dbc.Insert(d);
                        document_id = d.id;
                    }
                }
                else
                {
                    var d = new vrcl_db.Document();
                    d.uuid = Guid.NewGuid().ToString("N");
                    d.external_uuid = Guid.NewGuid().ToString("N");
                    d.type = vrcl_db.DocumentType.cadscene;
                    d.created_project_revision_id = project4_revision_id;
                    dbc.Insert(d);
                    document_id = d.id;

                    foreach (var contentType in new vrcl_db.DocumentContentType[]
                    {
                        vrcl_db.DocumentContentType.link,
                        vrcl_db.DocumentContentType.location_viewer_file,
                        vrcl_db.DocumentContentType.location_file,
                        vrcl_db.DocumentContentType.location_properties_file,
                    })
                    {
                        string fileName = null;
                        switch (contentType)
                        {
                            case vrcl_db.DocumentContentType.link:
                                {
                                    var p = new vim.LinkLocation() { root = new vim.VimedTreeNode() { index = -1, childs = new List<vim.VimedTreeNode>() } };
                                    foreach (var kv in _docsTransforms)
                                    {
                                        p.root.childs.Add(new vim.VimedTreeNode() { source_id = kv.Key, transform = kv.Value });
                                    }
                                    dbc.Insert(new vrcl_db.DocumentContent()
                                    {
                                        uuid = Guid.NewGuid().ToString("N"),
                                        document_id = d.id,
                                        type = vrcl_db.DocumentContentType.link,
                                        location = vim.LinkLocation.SerializeToBytes(p),
                                        project_revision_id = project4_revision_id
                                    });
                                    break;
                                }
                            case vrcl_db.DocumentContentType.location_viewer_file:
                                break;
                            case vrcl_db.DocumentContentType.location_properties_file:
                                break;
                            case vrcl_db.DocumentContentType.location_file:
                                if (permanently)
                                {
                                    fileName = "scene.vimed";
                                }
                                break;
                        }

                        if (fileName != null)
                        {
                            var uuid = Guid.NewGuid().ToString("N");
                            var itemLoc = new vim.ItemLocation()
                            {
                                file_name = ralveto.Project.getCloudScenePath(fileName, revString, false),
                                hash = st_hash,
                                cloud_flags = cloud_flags | 1
                            };
                            var vimedsLoc = new vim.VimedsLocation() { list = new List<vim.ItemLocation>(1) { itemLoc } };
                            string fullPath = Path.Combine(p4Folder, itemLoc.file_name);
                            ralveto.Utils.EnsureDirectory(fullPath);
                            using (var src = prj2.GetFileStream(fileName, out localTime, false, null))
                            {
                                if (src == null)
                                {
                                    continue;
                                }
                                using (var dest = File.Create(fullPath))
                                {
                                    itemLoc.hash = CopyAndCalcHash(src, dest, st_buf);
                                }
                            }
                            itemLoc.size = new FileInfo(fullPath).Length;
                            dbc.Insert(new vrcl_db.DocumentContent()
                            {
                                uuid = uuid,
                                document_id = d.id,
                                type = contentType,
                                location = vim.VimedsLocation.SerializeToBytes(vimedsLoc),
                                project_revision_id = project4_revision_id
                            });
                        }
                    }
                }

                // misc files
                {
                    List<string> svns = prj2.GetFilesList(ralveto.Project.FileType.view);
                    for (int i = 0; i < svns.Count; ++i)
                    {
                        svns[i] = ralveto.Project.MakeItemPath(ralveto.Project.FileType.view, svns[i], false);
                    }

                    foreach (var svn in svns)
                    {
                        using (var src = prj2.GetFileStream(svn, out localTime, false, null))
                        {
                            if (src == null)
                            {
                                continue;
                            }
                            var svp = vim.SViewPoint.Deserialize(src);
                            // user-changed viewpoints are converted as documents
                            if (svp.changedByUser)
                            {
                                continue;
                            }

                            var doc = new vrcl_db.DocumentPart();
                            doc.uuid = Guid.NewGuid().ToString("N");
                            doc.external_uuid = svp.guid;
                            doc.type = vrcl_db.DocumentPartType.v1_viewport;
                            doc.document_id = document_id;
                            doc.created_project_revision_id = project4_revision_id;
                            dbc.Insert(doc);

                            var path_content = new vrcl_db.DocumentPartContent();
                            path_content.uuid = Guid.NewGuid().ToString("N");
                            path_content.document_part_id = doc.id;
                            path_content.project_revision_id = project4_revision_id;
                            path_content.type = vrcl_db.DocumentContentType.path;
                            path_content.location = vim.PathLocation.SerializeToBytes(new vim.PathLocation() { items = new List<string>(1) { svp.name } });
                            dbc.Insert(path_content);

                            var content = new vrcl_db.DocumentPartContent();
                            content.uuid = Guid.NewGuid().ToString("N");
                            content.document_part_id = doc.id;
                            content.project_revision_id = project4_revision_id;
                            content.type = vrcl_db.DocumentContentType.location_file;
                            content.location = vim.SViewPoint.SerializeToBytes(svp);
                            dbc.Insert(content);
                        }
                    }
                }

                dbc.Commit();
            }
            catch (Exception r)
            {
                dbc.Rollback();
                projectDef = null;
                return new ResultInfo(Result.IOError, r.ToString());
            }
            return new ResultInfo(Result.Ok);
        }

        private static int traverseVimeds(vim.VimedTreeNode node, ralveto.Project.CadContent body, ralveto.Project.CadContent props,
            ralveto.Project.CadContent user_props, vim.VimedSceneDesc vimedDesc, int nodeIndexOffset)
        {
            vimedDesc.full_path = body.FullLocalPathByIndex(node.index, null);
            if (!string.IsNullOrEmpty(vimedDesc.full_path) && !vimedDesc.full_path.Contains(node.source_id))
            {
                Log.Write("vimed filename mismatch : source_id: '{0}'", node.source_id);
                Log.Write("                          filename : '{0}'", vimedDesc.full_path);
            }
            vimedDesc.props_full_path = props.FullLocalPathByIndex(node.index, null);
            vimedDesc.user_props_full_path = user_props.FullLocalPathByIndex(node.index, null);

            var bodyLoc = body.GetLocation(node.index);
            if (bodyLoc != null)
            {
                vimedDesc.file_name = bodyLoc.file_name;
            }
            var userPropsLoc = user_props.GetLocation(node.index);
            if (userPropsLoc != null)
            {
                vimedDesc.user_props_file_name = userPropsLoc.file_name;
            }
            var propsLoc = props.GetLocation(node.index);
            if (propsLoc != null)
            {
                vimedDesc.props_file_name = propsLoc.file_name;
            }
            vimedDesc.transform = node.transform;
            vimedDesc.source_id = node.source_id;
            vimedDesc.scene_id = node.vimed_id;
            vimedDesc.node_index = node.index + nodeIndexOffset;
            vimedDesc.aabb = node.aabb;
            vimedDesc.ref_scene_id = node.ref_scene_id;
            Log.Write("traverseVimeds : node:'{1}' : [{0}]", LitJson.JsonMapper.ToJson(node), node.index);

            if (node.childs == null)
            {
                return 1;
            }
            int count = 1;
            foreach (var child in node.childs)
            {
                if (child.index < 0)
                {
                    continue;
                }
                var childDesc = new vim.VimedSceneDesc();
                if (vimedDesc.linked_scenes == null)
                {
                    vimedDesc.linked_scenes = new List<vim.VimedSceneDesc>();
                }
                vimedDesc.linked_scenes.Add(childDesc);
                Log.PushIndent(2);
                count += traverseVimeds(child, body, props, user_props, childDesc, nodeIndexOffset);
                Log.PopIndent();
            }
            return count;
        }

        static ResultInfo LoadProjectInfo(ralveto.Project prj, out vim.ProjectDef projectDef, ralveto.ProgressAsyncInterface progress = null)
        {
            projectDef = new vim.ProjectDef()
            {
                project_path = prj.Prj4_currentBranchFolderPath(),
                project_root_path = prj.Prj4_FolderPath(),
                scenes = new List<vim.CadVimedScene>(),
                prms = ToProjectDefPrms(prj),
            };

            projectDef.viewer_scene_def_name = prj.Prj4_ViewerScene_DefinitionLocalFileName();
            var cads = prj.Prj4_GetCads();
            Log.Write("LoadProjectInfo : has {0} cad scenes", cads == null ? 0 : cads.Count);
            int vimed_id = 0;
            float progress_scale = cads.Count == 0 ? 1f : (1f / cads.Count);
            long transferred_bytes = 0;
            long total_bytes_downloaded = 0; // calculate project size for progress
            if (!prj.IsLocal)
            {
                foreach (var cad in cads)
                {
                    if (cad.body.Pathes() == 0 && cad.property.Pathes() == 0)
                    {
                        continue;
                    }

                    total_bytes_downloaded += RevisionControl.Prj4_GetEditorCadSize(cad);
                }
            }
            
            projectDef.checkout = !prj.IsLocal;
            foreach (var cad in cads)
            {
                var scene = new vim.CadVimedScene()
                {
                    source = cad.path.Count > 0 ? new vim.SceneSrcLocation() { source_name = cad.path[0], cad_guid = cad.external_uuid } : null
                };

                if (cad.body.Pathes() == 0 && cad.property.Pathes() == 0)
                {
                    // skip error cads
                    Log.Write("no cad locs for '{0}'", cad.path.Count > 0 ? cad.path[0] : string.Empty);
                    progress?.inc(progress_scale);
                    continue;
                }

                if (!prj.IsLocal)
                {
                    string progress_string = string.Format("downloading cad: '{0}'", cad.path == null || cad.path.Count == 0 ? string.Empty : cad.path[0]);

                    ralveto.ProgressAsync progressItem = new ralveto.ProgressAsync(prs =>
                    {
                        if (progress != null)
                        {
                            int p0 = (int)(100 * prs.Get());
                            string message = string.Format("{1}% {0}", progress_string, p0);
                            prs.GetOperation(out long transferred0, out long total0);
                            progress.setOperation(0, transferred_bytes + transferred0, total_bytes_downloaded);
                            progress.set(prs.Get() * progress_scale, message);
                        }
                    });
                    LogStopwatch q = new LogStopwatch(progress_string, () => {
                        progressItem.set(1);
                    });
                    using (q)
                    {
                        System.Threading.ManualResetEvent evnt = new System.Threading.ManualResetEvent(false);
                        var requestSize = 7500000;

                        ResultInfo resDownload = new ResultInfo(Result.NoNewData);

                        RevisionControl.Prj4_RequestEditorCad(cad, requestSize, (res) => {
                            
                            Log.Write("Prj4_RequestEditorCad finished with {0}", res);
                            resDownload = res;
                            evnt.Set();
                        }, progressItem);
                        System.Diagnostics.Stopwatch s = System.Diagnostics.Stopwatch.StartNew();
                        int startLogAfter = 1000;
                        int lastProgressValue = -1;
                        while (!evnt.WaitOne(1000))
                        {
                            if (BelbevikProgressArgs.Canceled)
                            {
                                break;
                            }
                            int p0 = (int)(100 * progressItem.Get());
                            if (s.ElapsedMilliseconds >= startLogAfter || p0 != lastProgressValue)
                            {
                                lastProgressValue = p0;
                                startLogAfter = 15000; // trace every 15s
                                if (s.ElapsedMilliseconds >= startLogAfter)
                                {
                                    s.Reset();
                                    s.Start();

                                    Log.Write("LoadProjectInfo : wait for Prj4_RequestEditorCad finished [{0}]", progressItem.Get());
                                }
                            }
                        }
                        long prs_bytes1;
                        // add tranferred bytes on cad finish
                        progressItem.GetOperation(out prs_bytes1, out long _);
                        transferred_bytes += prs_bytes1;
                        if (!resDownload.IsSucceeded)
                        {
                            return resDownload;
                        }

                        if (BelbevikProgressArgs.Canceled)
                        {
                            // download canceled
                            Log.Write("download cad canceled");
                            return new ResultInfo(Result.Canceled);
                        }
                        if (resDownload.res == Result.NoNewData)
                        {
                            // for new project - upload is necessary to save correct meta-data in document content
                            projectDef.checkout = false;
                        }
                    }
                }
                else
                {
                    progress?.inc(progress_scale);
                }

                // load locations
                if (cad.link == null)
                {
                    Log.Write("LoadProjectInfo : cad.link == null");
                    continue;
                }
                var rootDesc = cad.link.root;
                if (rootDesc == null)
                {
                    // if not done yet, create with body only
                    rootDesc = new vim.VimedTreeNode();
                }
                scene.scene = new vim.VimedSceneDesc();

                {
                    vimed_id += traverseVimeds(rootDesc, cad.body, cad.property, cad.user_property,
                        scene.scene, vimed_id);

                    projectDef.scenes.Add(scene);
                }
            }

            // content

            var settingsContent = getContent(prj, vrcl_db.ContentType.viewer_settings, 0);
            if (settingsContent != null)
            {
                var loc = settingsContent.GetLocation(0);
                projectDef.prms.settings_file = loc.file_name;
                projectDef.prms.settings_full_path = settingsContent.FullLocalPathByIndex(0, null);
            }

            var skyboxContent = getContent(prj, vrcl_db.ContentType.viewer_skybox_panorama, 0);
            if (skyboxContent != null)
            {
                var loc = skyboxContent.GetLocation(0);
                projectDef.prms.skybox_file = loc.file_name;
                projectDef.prms.skybox_full_path = skyboxContent.FullLocalPathByIndex(0, null);
            }

            var watermarkContent = getContent(prj, vrcl_db.ContentType.viewer_watermark, 0);
            if (watermarkContent != null)
            {
                var loc = watermarkContent.GetLocation(0);
                projectDef.prms.watermark_file = loc.file_name;
                projectDef.prms.watermark_full_path = watermarkContent.FullLocalPathByIndex(0, null);
            }

            var sdc = prj.Prj4_GetSceneDesc(false);
            if (sdc != null)
            {
                projectDef.scene_desc = sdc.Data;
            }
            var sdc1 = prj.Prj4_GetSceneDesc(true);
            if (sdc1 != null)
            {
                projectDef.scene_desc_import = sdc1.Data;
            }

            return ResultInfo.Ok;
        }

        static ralveto.Project.IContent getContent(ralveto.Project prj,  ralveto.db.ContentType type, int indx = 0)
        {
            var item = prj.GetContent(type);
            if (item != null &&
                !item.IsEmpty(indx)
                && !prj.IsLocal
                )
            {
                System.Threading.ManualResetEvent evnt = new System.Threading.ManualResetEvent(false);

                RevisionControl.Prj4_RequestContentByIndex(
                    item, indx, (res, path) =>
                    {
                        evnt.Set();
                        Log.Write("getContent.Prj4_RequestContentByIndex finished, {0}, {2}:'{1}'", res, prj.toRelPath(path), type);
                    }
                    , null, -1);

                while (!evnt.WaitOne(2000))
                {
                    Log.Write("getContent [{0}]: wait for Prj4_RequestContentByIndex finished", type);
                }
            }
            return item; 
        }

        public static ResultInfo SaveProjectInfo(ref vim.ProjectDef projectDef, ralveto.Project prj)
        {
            int document_id;
            var r = SaveProjectInfo(prj.sqliteConnection, prj.Prj4_currentBranchFolderPath(), projectDef, prj, -1, null, out document_id, false);
            if (r.IsOk)
            {
                // save viewer scene
                var r2 = RevisionControl.Try(() =>
                {
                    var useLossyCompression = false;
                    var s = getContent(prj, vrcl_db.ContentType.viewer_settings, 0); // load settings
                    var jd2 = prj.Prj4_EditorSceneSettingsJson();
                    if (jd2 != null)
                    {
                        bool super = false;
                        if (jd2.TryGetValue("lm_settings", out var jd3))
                        {
                            jd3.TryGetValue("lhOpt", out super);
                            if (super)
                            {
                                useLossyCompression = true;
                            }
                            else
                            {
                                // WG-6491 LargeScene support
                                int lhcmpMethod = 0;
                                jd3.TryGetValue("lCompMethod", out lhcmpMethod);
                                if (lhcmpMethod == 1)
                                {
                                    useLossyCompression = true;
                                }
                            }
                        }
                    }
                    return saveViewerScene4(prj, useLossyCompression);
                }, "saveViewerScene4");
                if (r2.IsOk)
                {
                    // reload project definition
                    vim.ProjectDef projectDef_ = null;
                    r2 = RevisionControl.Try(() =>
                    {
                        return LoadProjectInfo(prj, out projectDef_);
                    }, "saveViewerScene4");
                    projectDef = projectDef_;
                }
                return r2;
            }
            return r;
        }

        private static void insertOrUpdateDocContent(ralveto.Project.CadContent content, SQLite.SQLiteConnection dbc, vrcl_db.DocumentContentType type, vim.VimedsLocation loc, int project4_revision_id, int document_id)
        {
            var item = dbc.Table<vrcl_db.DocumentContent>().
                Where(row => row.project_revision_id == project4_revision_id && row.type == type && row.document_id == document_id ).
                FirstOrDefault();

            bool insert = item == null;
            if (insert || content == null || content.Pathes() == 0)
            {
                insertDocContent(dbc, type, loc, project4_revision_id, document_id);
                return;
            }

            // base on current cad content
            for (int i = 0; i < loc.list.Count; ++i)
            {
                var li = loc.list[i];

                if (content.GetLocation(i) == null)
                {
                    continue;
                }
                if (string.Equals(content.GetLocation(i).file_name, li.file_name))
                {
                    continue;
                }
                content.UpdateLocation(i, li);
            }
        }

        private static void insertDocContent(SQLite.SQLiteConnection dbc, vrcl_db.DocumentContentType type, vim.VimedsLocation loc,
            int project4_revision_id, int document_id)
        {
            if (loc.list.Count > 0)
            {
                dbc.Insert(new vrcl_db.DocumentContent()
                {
                    uuid = Guid.NewGuid().ToString("N"),
                    document_id = document_id,
                    type = type,
                    location = vim.VimedsLocation.SerializeToBytes(loc),

                    project_revision_id = project4_revision_id
                }
                );
            }
            Log.Write("insertDocContent '{0}', count = {1}", type, loc.list.Count);
            foreach (var l in loc.list)
            {
                Log.Write("                 '{0}'", l.file_name);
            }
        }
        public static ResultInfo SaveProjectInfo(SQLite.SQLiteConnection dbc, string p4Folder, vim.ProjectDef projectDef, ralveto.Project prj, 
        int project4_revision_id,
            string sRev, out int document_id_, bool convert)
        {
            ResultInfo r;
            document_id_ = 0;
            int first_doc_id = 0;
            r = RevisionControl.Try(() =>
            {
                if (project4_revision_id == -1)
                {
                    project4_revision_id = prj.currentProjectRev.id;
                }
                first_doc_id = 0;
                bool in_transaction = dbc.IsInTransaction;
                try
                {
                    if (!in_transaction)
                    {
                        dbc.BeginTransaction();
                    }

                    foreach (var type in new vrcl_db.ContentType[]
                    {
                        vrcl_db.ContentType.viewer_settings,
                        vrcl_db.ContentType.viewer_skybox_panorama,
                        vrcl_db.ContentType.viewer_watermark,
                    })
                    {
                        string asset_name = null;
                        string target_path = null;
                        switch (type)
                        {
                            case vrcl_db.ContentType.viewer_settings:
                                {
                                    asset_name = projectDef.prms.settings_file;
                                    target_path = projectDef.prms.settings_full_path;
                                    break;
                                }
                            case vrcl_db.ContentType.viewer_skybox_panorama:
                                {
                                    asset_name = projectDef.prms.skybox_file;
                                    target_path = projectDef.prms.skybox_full_path;
                                    break;
                                }
                            case vrcl_db.ContentType.viewer_watermark:
                                {
                                    asset_name = projectDef.prms.watermark_file;
                                    target_path = projectDef.prms.watermark_full_path;
                                    break;
                                }
                        }

                        if (prj.IsFolderStorage)
                        {
                            prj.Prj4_UpdateContent(asset_name, target_path, type);
                        }
                        else
                        {
                            ralveto.Project.saveContent(type, dbc, project4_revision_id, 0, p4Folder, asset_name);
                        }
                    }

                    var cads = prj.IsFolderStorage ? prj.Prj4_GetCads() : null;

                    Log.Write("saving {0} projectDef.scenes", projectDef.scenes.Count);
                    foreach (var s in projectDef.scenes)
                    {
                        var cad_id = 0;

                        var cad = cads != null ? cads.Find((c) => s.source != null && c.external_uuid == s.source.cad_guid) : null;

                        if (cad == null)
                        {
                            // insert document
                            var d = new vrcl_db.Document();
                            d.uuid = Guid.NewGuid().ToString("N");
                            d.external_uuid = Guid.NewGuid().ToString("N");
                            d.type = vrcl_db.DocumentType.cadscene;
                            d.created_project_revision_id = project4_revision_id;
                            dbc.Insert(d);

                            if (first_doc_id == 0)
                                first_doc_id = d.id;
                            cad_id = d.id;
                            // insert document content
                            if (cad == null ||
                                cad.path == null || cad.path.Count == 0)
                            {
                                var bloc = vim.PathLocation.SerializeToBytes(new vim.PathLocation() { items = new List<string>(1) { s.source != null ? s.source.source_name : "Unknown" } });
                                var cdoc = new vrcl_db.DocumentContent()
                                {
                                    uuid = Guid.NewGuid().ToString("N"),
                                    document_id = d.id,
                                    type = vrcl_db.DocumentContentType.path,
                                    location = bloc,
                                    project_revision_id = project4_revision_id
                                };
                                dbc.Insert(cdoc);
                            }
                        }
                        else
                        {
                            first_doc_id = cad_id = cad.id;
                        }

                        using (var x = new ralveto.Utils.LogStopwatch("cad.id = " + cad_id))
                        {
                            // update content
                            var p = new vim.LinkLocation() { root = new vim.VimedTreeNode() { index = -1, childs = new List<vim.VimedTreeNode>() } };
                            var vimedLocs = new vim.VimedsLocation() { list = new List<vim.ItemLocation>() };
                            var propsLocs = new vim.VimedsLocation() { list = new List<vim.ItemLocation>() };
                            var userPropsLocs = new vim.VimedsLocation() { list = new List<vim.ItemLocation>() };

                            var scenes = new Dictionary<string, int>();
                            bool updateProps = convert;

                            Func<vim.VimedSceneDesc, int> addLocations =
                                vsd =>
                                {
                                    // find file in scenes
                                    var indx = vimedLocs.list.Count;
                                    if (!string.IsNullOrEmpty(vsd.ref_scene_id))
                                    {
                                        if (!scenes.TryGetValue(vsd.ref_scene_id, out indx))
                                        {
                                            Log.Write("Can't find scene with id='{0}' in scenes list(cur sz={1})", vsd.ref_scene_id, scenes.Count);
                                        }
                                        else
                                        {
                                            return indx;
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(vsd.scene_id))
                                    {
                                        scenes.Add(vsd.scene_id, indx);
                                    }
                                    var p4f = ralveto.Utils.LocalItemLocation(vsd.user_props_file_name, p4Folder, vsd.user_props_full_path);
                                    p4f.cloud_flags = 1;
                                    userPropsLocs.list.Add(p4f);

                                    var p4 = ralveto.Utils.LocalItemLocation(vsd.file_name, p4Folder, vsd.full_path);
                                    p4.cloud_flags = 1;
                                    vimedLocs.list.Add(p4);

                                    if (updateProps)
                                    {
                                        var p4p = ralveto.Utils.LocalItemLocation(vsd.props_file_name, p4Folder, vsd.props_full_path);
                                        p4p.cloud_flags = 1;
                                        propsLocs.list.Add(p4p);
                                    }

                                    return indx;
                                }
                                ;
                            traverseVimeds(s.scene, p.root, addLocations);

                            insertOrUpdateDocContent(
                                cad == null ? null : cad.body,
                                dbc, vrcl_db.DocumentContentType.location_file, vimedLocs, project4_revision_id, cad_id);
                            if (updateProps)
                            {
                                insertOrUpdateDocContent(
                                    cad == null ? null : cad.property,
                                    dbc, vrcl_db.DocumentContentType.location_properties_file, propsLocs, project4_revision_id, cad_id);
                            }
                            insertOrUpdateDocContent(
                                cad == null ? null : cad.user_property,
                                dbc, vrcl_db.DocumentContentType.location_user_properties_file, userPropsLocs, project4_revision_id, cad_id);

                            if (cad == null ||
                                cad.link == null
                                )
                            {
                                if (!string.IsNullOrEmpty(p.root.source_id) ||
                                    !string.IsNullOrEmpty(p.root.vimed_id))
                                {
                                    p.root.transform = s.transform;

                                    var c_link = new vrcl_db.DocumentContent()
                                    {
                                        uuid = Guid.NewGuid().ToString("N"),
                                        document_id = cad_id,
                                        type = vrcl_db.DocumentContentType.link,
                                        location = vim.LinkLocation.SerializeToBytes(p),
                                        project_revision_id = project4_revision_id
                                    };
                                    dbc.Insert(c_link);
                                }
                            }
                            else
                            {
                                // update c_link
                                var tbl = dbc.Table<vrcl_db.DocumentContent>();
                                var c_link = tbl.Where(row => row.id == cad.link_responce.content_id).First();
                                c_link.location = vim.LinkLocation.SerializeToBytes(p);
                                dbc.Update(c_link);
                            }
                        }
                    }
                    if (prj.IsFolderStorage)
                    {
                        vim.SceneDescContent desc = projectDef.scene_desc;
                        prj.Prj4_UpdateSceneDesc(desc, false);
                    }
                    else
                    {
                        if (projectDef.scene_desc != null)
                        {
                            var c_scene_data = new vrcl_db.Content()
                            {
                                uuid = Guid.NewGuid().ToString("N"),
                                project_revision_id = project4_revision_id,
                                content_type = vrcl_db.ContentType.scene_desc,
                            };
                            c_scene_data.location = projectDef.scene_desc != null ? vim.SceneDescContent.SerializeToBytes(projectDef.scene_desc) : null;

                            dbc.Insert(c_scene_data);
                        }
                    }

                    if (!in_transaction)
                    {
                        dbc.Commit();
                    }
                }
                catch (Exception)
                {
                    if (!in_transaction)
                    {
                        dbc.Rollback();
                    }
                    throw;
                }

                return ResultInfo.Ok;
            }, "SaveProjectInfo");
            document_id_ = first_doc_id;
            return r;
        }

        private static vim.ProjectParams ToProjectDefPrms(ralveto.Project prj2, int rev = -1)
        {
            if (rev == -1)
            {
                int.TryParse(prj2.Params.revision, out rev);
            }
            return new vim.ProjectParams()
            {
                bucket_name = prj2.Params.bucketName,
                revision = rev,
                revit_file_path = prj2.Params.revitFilePath,
                title = prj2.Params.title,
            };
        }

        private static Dictionary<string, vim.Transform_d> _docsTransforms
            = new Dictionary<string, vim.Transform_d>();

        #endregion

        public static event Action<string, vim.ProjectDef> OnEditorSplitVimed;

        #region  Cloud
        internal static System.IO.MemoryStream Compress(byte[] bytes, int length = -1)
        {
            System.IO.MemoryStream output = new System.IO.MemoryStream();
            ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream stream =
                new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(output);
            stream.Write(bytes, 0, length > 0 ? length : bytes.Length);
            stream.Finish();
            output.Seek(0, SeekOrigin.Begin);
            return output;
        }

        internal static System.IO.MemoryStream Compress(System.IO.Stream s)
        {
            System.IO.MemoryStream output = new System.IO.MemoryStream();
            ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream stream =
                    new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(output);
            byte[] tmp = new byte[0x4000];
            bool copying = true;
            while (copying)
            {
                int count = s.Read(tmp, 0, tmp.Length);
                if (count > 0)
                {
                    stream.Write(tmp, 0, count);
                }
                else
                {
                    copying = false;
                }
            }
            stream.Finish();
            if (output.CanSeek)
            {
                output.Seek(0, SeekOrigin.Begin);
            }
            return output;
        }

        internal static System.IO.Stream CompressToChunkedStream(Stream s, BelbevikProgressArgs progress)
        {
            MindTouch.IO.ChunkedMemoryStream output = new MindTouch.IO.ChunkedMemoryStream();
            ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream stream =
                    new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(output);
            byte[] tmp = new byte[0x20000];
            bool copying = true;
            long total_length = s.CanSeek ? s.Length : 0;

            while (copying)
            {
                int count = s.Read(tmp, 0, tmp.Length);
                if (count > 0)
                {
                    stream.Write(tmp, 0, count);
                    if (progress != null && total_length > 0)
                    {
                        progress.Increment((1f * count) / total_length);
                    }
                }
                else
                {
                    copying = false;
                }
            }
            stream.Finish();
            if (output.CanSeek)
            {
                output.Seek(0, SeekOrigin.Begin);
            }
            else if (progress != null)
            {
                progress.SetValue(1f);
            }
            return output;
        }

        internal static System.IO.Stream Decompress2Stream(Stream input, byte[] tmp_buffer = null, Stream tmpDecompStream = null)
        {
            if (input.CanSeek)
            {
                input.Position = 0;
            }
            if (tmpDecompStream == null)
            {
                tmpDecompStream = new MemoryStream((int)input.Length * 2);
            }
            else if (tmpDecompStream is MemoryStream)
            {
                (tmpDecompStream as MemoryStream).Position = 0;
                (tmpDecompStream as MemoryStream).SetLength((int)input.Length * 2);
            }
            if (input.Length > 0)
            {
                ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream zipStorageStream =
                    new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(input);

                if (tmp_buffer == null)
                {
                    tmp_buffer = new byte[0x10000];
                }
                while (zipStorageStream.Available != 0)
                {
                    int len = zipStorageStream.Read(tmp_buffer, 0, tmp_buffer.Length);
                    tmpDecompStream.Write(tmp_buffer, 0, len);
                }
                if (tmpDecompStream.CanSeek)
                {
                    tmpDecompStream.SetLength(tmpDecompStream.Position);
                    tmpDecompStream.Seek(0, SeekOrigin.Begin);
                }
            }
            return tmpDecompStream;
        }


        internal static byte[] Decompress(System.IO.Stream input, byte[] tmp_buffer = null, System.IO.MemoryStream stream = null)
        {
            if (stream == null)
            {
                using (stream = Decompress2Stream(input, tmp_buffer, stream) as System.IO.MemoryStream)
                {
                    return stream.ToArray();
                }
            }
            else
            {
                Decompress2Stream(input, tmp_buffer, stream);
                return stream.ToArray();
            }
        }


        internal static MindTouch.IO.ChunkedMemoryStream Decompress2ChunkedStream(System.IO.Stream input, byte[] tmp_buffer = null, MindTouch.IO.ChunkedMemoryStream tmpDecompStream = null)
        {
            if (input.CanSeek)
            {
                input.Position = 0;
            }
            if (tmpDecompStream == null)
            {
                tmpDecompStream = new MindTouch.IO.ChunkedMemoryStream((int)input.Length * 2);
            }
            else
            {
                tmpDecompStream.Position = 0;
                tmpDecompStream.SetLength((int)input.Length * 2);
            }
            if (input.Length > 0)
            {
                ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream zipStorageStream =
                    new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(input);

                if (tmp_buffer == null)
                {
                    tmp_buffer = new byte[0x10000];
                }
                while (zipStorageStream.Available != 0)
                {
                    int len = zipStorageStream.Read(tmp_buffer, 0, tmp_buffer.Length);
                    tmpDecompStream.Write(tmp_buffer, 0, len);
                }
                tmpDecompStream.SetLength(tmpDecompStream.Position);
                tmpDecompStream.Seek(0, SeekOrigin.Begin);
            }
            return tmpDecompStream;
        }

        internal static byte[] DecompressChunked(System.IO.Stream input, byte[] tmp_buffer = null, MindTouch.IO.ChunkedMemoryStream stream = null)
        {
            if (stream == null)
            {
                using (stream = Decompress2ChunkedStream(input, tmp_buffer))
                {
                    return stream.ToArray();
                }
            }
            else
            {
                Decompress2ChunkedStream(input, tmp_buffer, stream);
                return stream.ToArray();
            }
        }


        public static void Copy(Stream source, Stream destination, byte[] buffer)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (buffer.Length < 128)
            {
                throw new ArgumentException("Buffer is too small", "buffer");
            }

            bool copying = true;
            while (copying)
            {
                int bytesRead = source.Read(buffer, 0, buffer.Length);
                if (bytesRead > 0)
                {
                    destination.Write(buffer, 0, bytesRead);
                }
                else
                {
                    destination.Flush();
                    copying = false;
                }
            }
        }

        public static byte[] GetStreamBytes(System.IO.Stream s1)
        {
            try
            {
                byte[] btArr = new byte[s1.Length];
                int data = s1.Read(btArr, 0, (int)s1.Length);
                return btArr;
            }
            catch (System.NotSupportedException)
            {
                byte[] tmp = new byte[0x4000];
                var destination = new System.IO.MemoryStream();
                using (destination)
                {
                    Copy(s1, destination, tmp);
                    return destination.ToArray();
                }
            }
        }
        #endregion


        #region WebGls

        static System.Action<ralveto.ProgressAsyncInterface> emptyProgressAction;

        #endregion

        /// <summary>
        /// ralveto.Utils.LogStopwatch that runs an action when it is disposed, before the time is logged.
        /// </summary>
        internal sealed class LogStopwatch : IDisposable
        {
            private readonly ralveto.Utils.LogStopwatch stopwatch;
            private readonly Action onDispose;

            public string ExtInfo
            {
                get { return stopwatch.ExtInfo; }
                set { stopwatch.ExtInfo = value; }
            }

            public LogStopwatch(string name, Action onDispose)
            {
                stopwatch = new ralveto.Utils.LogStopwatch(name);
                this.onDispose = onDispose;
            }

            public void Dispose()
            {
                if (onDispose != null)
                    onDispose();
                stopwatch.Dispose();
            }
        }
    }
}
