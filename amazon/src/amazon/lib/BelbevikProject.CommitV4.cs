using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Security.Cryptography;

#if WINDOWS
using System.Security.Principal;
#endif

using SQLite;

using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

using amazon.lib.db;

using ralveto;
using vim;
using LitJson;

namespace amazon.lib {
  // This class knows details about current content storage cloud and cloud api.

  // V4 service API
  partial class BelbevikProject : Project {

    ResultInfo uploadContents(ralveto.db.ProjectRev branch, List<Project.IContent> all_content, BelbevikProgressArgs progress) {

      uploadState = new UploadState();

      using(var logstop = new Utils.LogStopwatch($"uploadContents : {all_content.Count} items (MaxUploadTasks={uploadState.max_upload_tasks}, NumUploadAttemps={uploadState.maxUploadAttemps})", () => {
        if ((uploadState.uploadRes == Result.Ok) && (progress != null)) {
          progress.SetValue(1.0f, null, false);
        }
        Log.Write(ScoreCounter.ToString());}
      )) {
        try {
          if (all_content == null) {
            return new ResultInfo(Result.NothingToUpload);
          }
          var hashBuffer = new byte[16 * 1024];

          ResultInfo res = ResultInfo.Ok;
          long contentSize = 0;
          var items = new List<ContentPath>();
          foreach (var cnt in all_content) {
            var cnt_pathes = cnt.Pathes();
            for (var content_i = 0; content_i < cnt_pathes; content_i++) {
              ItemLocation location = cnt.GetLocation(content_i);
              if (location == null) {
                continue;
              }
              if (cnt.IsEmpty(content_i)) {
                continue;
              }
              if (!cnt.IsLocalExistByIndex(content_i, branch.branch_folder)) {
                continue;
              }
              if ((location.cloud_flags & 2) != 0) {
                continue;
              }
              items.Add(new ContentPath{content = cnt, index = content_i});
              contentSize += (location.cloud_size > 0) ? location.cloud_size : location.size;
            }
          }
          if (items.Count == 0) {
            return new ResultInfo(Result.NothingToUpload, "No contents to upload");
          }
          Log.Write("{0} items to upload, sz<{1}", items.Count, Log.appendSizeString(null, contentSize));
          
          if (ScoreCounter.InitIfNotExist(contentSize, SyncOperation.Commit)) {
            ScoreCounter.AddTotal(contentSize);
          }

          if (progress == null) {
            progress = new BelbevikProgressArgs("uploadContents", null);
          }

          uploadState.progress_scale = 1.0f / items.Count;

          var asyncAwaitCompress = new List<IAsyncResult>();

          int item_n = 0;

          var uploadItems = new Dictionary<string, List<ContentPath>>();
          foreach (var item in items) {
            var content = item.content;
            var location = content.GetLocation(item.index);
            string localfile_path = content.FullLocalPathByIndex(item.index, branch.branch_folder);
            List<ContentPath> l_items;
            if (!uploadItems.TryGetValue(localfile_path, out l_items)) {
              l_items = new List<ContentPath>();
              uploadItems.Add(localfile_path, l_items);
            }
            l_items.Add(item);
          }

          Log.Write("Starting upload : {0} files, {1} contentPathes", uploadItems.Count, items.Count);

          uploadState.numProcessedItems = uploadItems.Count;
          uploadState.progress_scale = 1.0f / uploadItems.Count;

          bool isCompress = false;

          foreach (var item in uploadItems) {
            string localfile_path = item.Key;
            
            Log.Write("{0} ====== '{1}'", item_n++, toRelPath(localfile_path));

            if (uploadState.checkForError()) {
              return new ResultInfo(uploadState.uploadRes);
            }

            var item0 = item.Value[0];
            var content = item0.content;
            var location = content.GetLocation(item0.index);
            var uploadFootprint = Hash.file(0, localfile_path, -1, hashBuffer, true);
            var file_size = new System.IO.FileInfo(localfile_path).Length;
            if (location.size != file_size) {
              Log.Write("mismatch size {0} != {1}", location.size, file_size);
              location.size = file_size;
            }
            if (location.hash != uploadFootprint) {
              Log.Write("mismatch fingerprint {0} != {1}", location.hash, uploadFootprint);
              location.hash = uploadFootprint;
            }

            isCompress = (location.cloud_flags & 13) != 0;

            var uploadItem = new UploadItem(localfile_path) {
              c = item0,
              c_list = item.Value,
              size = (location.cloud_size == 0) ? location.size : location.cloud_size,
              progress = progress.Child(uploadState.progress_scale, Path.GetFileName(localfile_path), 1.0f),
              compress_flags = location.cloud_flags & 13,
            };

            if (isCompress) {

              var compressFunc = new delegateCompress(doCompess);
              if (location.size > itemSizeToAsyncCompress) {
                Interlocked.Increment(ref uploadState.doCompressEndInvokeInProcess);
                asyncAwaitCompress.Add(
                  compressFunc.BeginInvoke(uploadItem, (ar) => {
                    try {
                      ResultInfo resInf = compressFunc.EndInvoke(ar);
                      if (resInf.IsSucceeded) {
                        uploadItem.noRemoveCompress = resInf.res == Result.NothingToUpload;
                        resInf = uploadActionFunc(uploadItem);
                      }
                      if (!resInf.IsSucceeded) {
                        uploadState.uploadRes = resInf.res;
                      }
                    } catch (Exception ex) {
                      Log.Write(ex.ToString());
                      uploadState.uploadRes = Result.FAILURE;
                    } finally {
                      Interlocked.Decrement(ref uploadState.doCompressEndInvokeInProcess);
                    }
                  },
                  null)
                );
              } else {
                res = doCompess(uploadItem);
                if (res.IsSucceeded) {
                  uploadItem.noRemoveCompress = res.res == Result.NothingToUpload;
                  res = uploadActionFunc(uploadItem);
                }
              }
            } else {
              location.cloud_size = location.size;
              location.cloud_hash = location.hash;

              res = uploadActionFunc(uploadItem);
            }

            if (!res.IsSucceeded) {
              return res;
            }
          }

          if (asyncAwaitCompress.Count > 0) {
            using(new ralveto.Utils.LogStopwatch("Wait for compessing finished", null)) {
              Log.Write("{0} tasks remain", asyncAwaitCompress.Count);
              for (int i = 0; i < asyncAwaitCompress.Count; i++) {
                IAsyncResult ar = asyncAwaitCompress[i];
                if (ar.AsyncWaitHandle != null) {
                  ar.AsyncWaitHandle.WaitOne();
                }
                Log.Write("compessing task #{0} completed", i);
              }
            }
          }

          int sleepTimeout = 100;
          int prevTasksLen = 0;
          int prevInUpload = 0;

          if ((uploadState.numCompressTasks > 0) ||
             (uploadState.doCompressEndInvokeInProcess > 0)) {
            var lastTimeChanged = Stopwatch.StartNew();
            using(new ralveto.Utils.LogStopwatch("Wait for compessing finished2", null)) {
              while ((uploadState.numCompressTasks > 0) ||
                     (uploadState.doCompressEndInvokeInProcess > 0)) {
                if (uploadState.checkForError()) {
                  return new ResultInfo(uploadState.uploadRes, "Upload failed");
                }

                if ((prevTasksLen != uploadState.numCompressTasks) || lastTimeChanged.ElapsedMilliseconds > 15000
                    || uploadState.doCompressEndInvokeInProcess != prevInUpload) {
                  prevInUpload = uploadState.doCompressEndInvokeInProcess;
                  prevTasksLen = uploadState.numCompressTasks;
                  lastTimeChanged = Stopwatch.StartNew();
                  Log.Write("{0} tasks remain [{1}]", prevTasksLen, prevInUpload);
                }
                Thread.Sleep(sleepTimeout);

                if (sleepTimeout < 1000) {
                  sleepTimeout *= 2;
                }
              }
            }
          }

          prevTasksLen = 0;

          int tasksLen;

          int prevItemsLen = 0;

          using(new ralveto.Utils.LogStopwatch("Wait for uploads finished", null)) {
            var lastTimeChanged = Stopwatch.StartNew();
            while (((tasksLen = uploadState.uploadItemsQueue.Count) > 0)
                   ||
                   ((uploadState.numUploadTasks > 0) || (uploadState.uploadEndInvokeInProcess > 0))
                  ) {
              if (uploadState.checkForError()) {
                return new ResultInfo(uploadState.uploadRes, "Upload failed");
              }

              if ((prevTasksLen != uploadState.numUploadTasks) || 
                  (prevItemsLen != tasksLen) || 
                  (prevInUpload != uploadState.uploadEndInvokeInProcess) || 
                  (lastTimeChanged.ElapsedMilliseconds > 15000)) {
                prevTasksLen = uploadState.numUploadTasks;
                prevItemsLen = tasksLen;
                prevInUpload = uploadState.uploadEndInvokeInProcess;
                lastTimeChanged = Stopwatch.StartNew();
                Log.Write("{0} items uploading, {1} items in queue [{2}]", uploadState.numUploadTasks, tasksLen, prevInUpload);
              }
              Thread.Sleep(500);
            }
          }

          if (uploadState.checkForError()) {
            return new ResultInfo(uploadState.uploadRes, "Upload failed");
          }

          if (Interlocked.CompareExchange(ref uploadState.numProcessedItems, 0, 0) != 0) {
            using(new ralveto.Utils.LogStopwatch("Wait for processing items completed", null)) {
              int prevTasksLen2 = uploadState.numProcessedItems;
              var lastTimeChanged = Stopwatch.StartNew();
              while (Interlocked.CompareExchange(ref uploadState.numProcessedItems, 0, 0) != 0) {
                if (uploadState.checkForError()) {
                  return new ResultInfo(uploadState.uploadRes, "Upload failed");
                }
                if (BelbevikProgressArgs.Canceled) {
                  Log.Write("upload canceled");
                  return new ResultInfo(Result.Canceled);
                }

                if ((prevTasksLen2 != uploadState.numProcessedItems) || lastTimeChanged.ElapsedMilliseconds > 15000) {
                  prevTasksLen2 = uploadState.numProcessedItems;
                  lastTimeChanged = Stopwatch.StartNew();
                  Log.Write("{0} items remain", prevTasksLen2);
                }

                Thread.Sleep(100);
              }
            }
          }

          return res;
        } finally {
        }
      }
    }

    /// <summary>
    /// Performs a commit version 4 of project data by sending data to the cloud.
    /// </summary>
    /// <param name="branch"> Branch revision to commit. </param>
    /// <param name="progress"> Progress monitoring object. </param>
    /// <param name="checkPermissions"> Whether to check the change rights first. </param>
    /// <returns> Result of Commit. </returns> 
    public ResultInfo commitV4(ralveto.db.ProjectRev branch, BelbevikProgressArgs progress, bool checkPermissions = true) {

      List<Project.IContent> all_content = new List<Project.IContent>();

      long contentsize = 0;
      long compressedSize = 0;

      Project.IContent trumbContent = null;

      if (branch.branch_type != ralveto.db.ProjectBranchType.viewer) {
        return new ResultInfo(Result.FailedArgs, "try commit not viewer branch");
      }

      if (checkPermissions && (Params.Permissions != null) && (Prj4_RightChangesCheck() == false)) {
        return new ResultInfo(Result.NoAccessPrivileges);
      }

      var res = try_transaction_commit((dbc) => {
        var attach = new List<Project.IContent>();

        List<Project.IContent> attach2 = attach;
        var mediaBuilder = Prj4Utils.readMultimediaFrom3(this, dbc);
        mediaBuilder.buildImageSets();
        mediaBuilder.buildDocumentSet();

        foreach (var item in mediaBuilder.gfxImages) {
          attach2.Add(item.Content());
          if ((item.img != null) && (item.isThumb)) {
            trumbContent = item.img;
          }
        }
        foreach (var item in mediaBuilder.gfxPanoImages) {
          attach2.Add(item.Content());
        }
        foreach (var item in mediaBuilder.gfxUdsImages) {
          attach2.Add(item.Content());
        }
        foreach (var item in mediaBuilder.uds) {
          attach2.Add(item.Content());
        }

        if (mediaBuilder.Document != null) {
          attach2.Add(new ItemContent(this, new ralveto.db.Responce { location = ItemLocation.SerializeToBytes(mediaBuilder.Document.getLocation()) }, Config.DOCS_SUBDIR));
          foreach (var item in mediaBuilder.DocumentImages) {
            attach2.Add(item.Content());
          }
        }

        attach2 = attach;
        var audio = Prj4Utils.readAudioLocationsFrom3(dbc);
        foreach (var item in audio) {
          attach2.Add(new ItemContent(this, new ralveto.db.Responce { location = ItemLocation.SerializeToBytes(item.getLocation()) }, Config.AUDIO_SUBDIR));
        }

        List<Project.IContent> scene = new List<Project.IContent> {
          GetContent(ralveto.db.ContentType.scene_hl)
        };
        scene.RemoveAll(c => c == null); // a project without a scene description commits the rest
        Project.IContent scene_vrsn = GetContent(ralveto.db.ContentType.scene_hlvrsn);

        List<Project.IContent> reg_cloud_scene = new List<Project.IContent>();
        if (scene_vrsn != null)
          reg_cloud_scene.Add(scene_vrsn);

        List<Project.IContent> contentSizeList = new List<Project.IContent>(scene);
        
        Project.IContent scene3_19 = GetContent(ralveto.db.ContentType.scene_3_19);
        if (scene3_19 != null) {
          contentSizeList.Add(scene3_19);
          scene.Add(scene3_19);
        }

        all_content.AddRange(contentSizeList);
        all_content.AddRange(attach);
        all_content.AddRange(reg_cloud_scene);

        return ResultInfo.Ok;
      });

      if (res.res != Result.Ok) {
        return res;
      }
      ItemLocation.Flags multimediaPackFilesFlag = ItemLocation.Flags.FLG_PACKED_ZIP;

      if ((HostApp.runtime == HostApp.Runtime.Windows) || 
          (HostApp.runtime == HostApp.Runtime.Linux)) {

        // wait for download of Settings, if it was in download queue

        using(var settingsDownloadedEvent = new ManualResetEvent(false)) {
          var settingsDownloadedResult = ResultInfo.Ok;
          var settingsContent = GetContent(ralveto.db.ContentType.settings);
          if (settingsContent == null) {
            settingsDownloadedEvent.Set();
          } else {
            RevisionControl.Prj4_RequestContentByIndex(settingsContent, 0, (resinfo, path) => {
              settingsDownloadedResult = resinfo;
              settingsDownloadedEvent.Set();
            });
          }
          settingsDownloadedEvent.WaitOne();
          if (!settingsDownloadedResult.IsSucceeded) {
            return settingsDownloadedResult;
          }
        }

        var settings = Prj4_EditorSceneSettingsJson();
        if (settings == null) {
          multimediaPackFilesFlag = ItemLocation.Flags.FLG_PACKED_ZIP_XF;
        } else {
          //if viewing in Legacy Halo - set no packing compressions, else - apply as settings
          bool enableLegacyHaloRendering = false;
          if (settings.TryGetValue("lm_settings", out var legacyHaloSettings)) {
            legacyHaloSettings.TryGetValue("lhOpt", out enableLegacyHaloRendering);
          }

          if (enableLegacyHaloRendering) {
            multimediaPackFilesFlag = ItemLocation.Flags.FLG_PACKED_ZIP_XF;
          } else {
            var compMethod = 1;
            if (settings.TryGetValue("settings", out var packSettings))
              if (!packSettings.TryGetValue("compMethod", out compMethod))
                compMethod = 1;
            if (compMethod == 1) // filecopy
              multimediaPackFilesFlag = ItemLocation.Flags.FLG_PACKED_ZIP_XF;
          }
        }
      }

      foreach (var cnt in all_content) {
        var cnt_pathes = cnt.Pathes();
        for (var content_i = 0; content_i < cnt_pathes; content_i++) {
          var l_loc = cnt.GetLocation(content_i);
          if (l_loc == null) {
            continue;
          }
          if (cnt.IsEmpty(content_i)) {
            //in 3_19 : skip empty pathes
            continue;
          }
          if (!cnt.IsLocalExistByIndex(content_i, branch.branch_folder)) {
            if ((l_loc.cloud_flags & 2) == 0) {
              var missingContentMessage = $"Commit: content not found: {cnt.FullLocalPathByIndex(content_i, branch.branch_folder)}";
              Log.Write(missingContentMessage);
              return new ResultInfo(Result.FailedJSONAnswer, missingContentMessage);
            }
          } else { // process file
            if ((l_loc.cloud_flags & 2) == 0) {
              l_loc.size = new FileInfo(cnt.FullLocalPathByIndex(content_i, branch.branch_folder)).Length;
              if ((l_loc.cloud_flags & 13) != 0) {
                l_loc.cloud_flags = (l_loc.cloud_flags & ~13) | (int)multimediaPackFilesFlag;
              }
            } else { // cloud referenced contents : use cloud estim size
              compressedSize += l_loc.size;
            }

            contentsize += l_loc.size;
          }
        }
      }

      ScoreCounter.Init(0, SyncOperation.Commit);

      // UPLOAD
      var uploadRes = uploadContents2(
        branch,
        all_content,
        progress.Child(0.95f, "uploadContents"));
      Log.Write("upload contents result: {0}", uploadRes.ToString());

      if (!uploadRes.IsSucceeded) {
        return uploadRes;
      }

      if (BelbevikProgressArgs.Canceled) {
        return new ResultInfo(Result.Canceled);
      }

      // update thumbnail

      if (trumbContent != null) {
        var progresThumb = progress.Child(0.01f, "uploadThumb", 1.0f);
        try {

          MemoryStream stream = null;
          using (Stream fileStream = trumbContent.GetStream(Project.ContentSubtype.none)) {
            int fileLength = (int)fileStream.Length;
            byte[] fileData = new byte[fileLength];
            fileStream.Read(fileData, 0, fileLength);
            stream = new MemoryStream(fileData); // wrap the contents
          }

          string img_path = trumbContent.LocalPath(Project.ContentSubtype.none);
          string image_mimeType = img_path.EndsWith(".jpg") ?  "image/jpeg" : "image/png";

          var editThumbRes = RevisionControl.EditThumbnail(stream, image_mimeType, Params);
          if (editThumbRes != Result.Ok) {
            Log.Write("Commit Thumbnail error: {0}, ignore", editThumbRes.ToString());
          }

        } catch (Exception ex){ 
          Log.Write(ex.ToString());
        }
        progresThumb.SetValue(1.0f, null, false);
      }

      if (BelbevikProgressArgs.Canceled) {
        return new ResultInfo(Result.Canceled);
      }

      //update title if needed
      if (Prj4_PropAsBool(ralveto.db.ProjectPropType.ReCommitTitle)) {
        var title = Prj4_PropAsString(ralveto.db.ProjectPropType.proj_Title);
        var editTitleRes = RevisionControl.doProjectEditField(GetProjectReference(), "title", title);
        if (editTitleRes != Result.Ok) {
          Log.Write("Commit Title error: {0}, ignore", editTitleRes.ToString());
        } else {
          Prj4_PropSet(ralveto.db.ProjectPropType.ReCommitTitle, false);
        }
      }

      if (BelbevikProgressArgs.Canceled) {
        return new ResultInfo(Result.Canceled);
      }

      //commit to JSON API
      ScoreCounter.Init(0, SyncOperation.UpdateDB);

      //prepare description
      RevisionDesc4 description;
      readParamsFromDesc(branch.description, out description);
      description.productVersion = global::Revision.revisionN;
      branch.description = writeParamsToDesc(description);

      float step = 0.14f;

      //-------------------------
      //add Revision   - 1
      //-------------------------

      var initWeigth = 0.04f;
      var progressInitCommit = progress.Child(initWeigth, "uploadDatabase", 1.0f);

      string projectVersion = branch.project_version;
      if ("v3.99".Equals(projectVersion)) {
        projectVersion = "v4.00";
      }

      Web.Request(Web.Methods.projectAddRevision, out ResultInfo resInfo, new[] {
        Web.PROJECT_ID_TAG, Params.bucketName,
        "uuid", branch.uuid,
        "notes", (branch.notes == null) ? string.Empty : branch.notes,
        "description", (branch.description == null) ? string.Empty : branch.description,
        "project_version", projectVersion
      });
      if (!resInfo.IsSucceeded) {
        return resInfo;
      }

      progressInitCommit.Increment(step);

      //-------------------------
      //add Content
      //-------------------------
      var contentsJson = new List<amazon.lib.db.ContentJsonTo>();
      res = try_transaction_rollback((dbc) => {
        foreach(var item in dbc.Table<ralveto.db.Content>().ToList()) {
          contentsJson.Add(new amazon.lib.db.ContentJsonTo(item));
        }
        return ResultInfo.Ok;
      });
      if (!res.IsSucceeded) {
        return res;
      }

      if (contentsJson.Count> 0) {
        res = commitV4_PostList(Web.Methods.projectAddContents, contentsJson, branch.uuid);
        if (!res.IsSucceeded) {
          return res;
        }
      }
      progressInitCommit.Increment(step);

      //-------------------------
      //add Document
      var docsJson = new List<amazon.lib.db.DocumentJsonTo>();
      res = try_transaction_rollback((dbc) => {
        foreach (var item in dbc.Table<ralveto.db.Document>().ToList()) {
          docsJson.Add(new amazon.lib.db.DocumentJsonTo(item));
        }
        return ResultInfo.Ok;
      });
      if (!res.IsSucceeded) {
        return res;
      }
      if (docsJson.Count > 0) {
        res = commitV4_PostList(Web.Methods.projectAddDocuments, docsJson, branch.uuid);
        if (!res.IsSucceeded) {
          return res;
        }
      }

      progressInitCommit.Increment(step);

      //-------------------------
      //add Document contents
      var documentContentsJson = new List<amazon.lib.db.DocumentContentJsonTo>();
      res = try_transaction_rollback((dbc) => {
        foreach (var item in dbc.Table<ralveto.db.DocumentContent>().ToList()) {
          documentContentsJson.Add(new amazon.lib.db.DocumentContentJsonTo(item, dbc.Find<ralveto.db.Document>(item.document_id)?.uuid));
        }
        return ResultInfo.Ok;
      });
      if (!res.IsSucceeded) {
        return res;
      }
      if (documentContentsJson.Count > 0) {
        res = commitV4_PostList(Web.Methods.projectAddDocumentContents, documentContentsJson, branch.uuid);
        if (!res.IsSucceeded) {
          return res;
        }
      }

      progressInitCommit.Increment(step);

      //-------------------------
      //add DocumentPart
      var docPartsJson = new List<amazon.lib.db.DocumentPartJsonTo>();
      res = try_transaction_rollback((dbc) => {
        foreach (var item in dbc.Table<ralveto.db.DocumentPart>().ToList()) {
          docPartsJson.Add(new amazon.lib.db.DocumentPartJsonTo(item, dbc.Find<ralveto.db.Document>(item.document_id)?.uuid));
        }
        return ResultInfo.Ok;
      });
      if (!res.IsSucceeded) {
        return res;
      }
      if (docPartsJson.Count > 0) {
        res = commitV4_PostList(Web.Methods.projectAddDocumentParts, docPartsJson, branch.uuid);
        if (!res.IsSucceeded) {
          return res;
        }
      }

      progressInitCommit.Increment(step);

      //-------------------------
      //add DocumentPart contents
      var documentPartContentsJson = new List<amazon.lib.db.DocumentPartContentJsonTo>();
      res = try_transaction_rollback((dbc) => {
        foreach (var item in dbc.Table<ralveto.db.DocumentPartContent>().ToList()) {
          documentPartContentsJson.Add(new amazon.lib.db.DocumentPartContentJsonTo(item, dbc.Find<ralveto.db.DocumentPart>(item.document_part_id)?.uuid));
        }
        return ResultInfo.Ok;
      });
      if (!res.IsSucceeded) {
        return res;
      }
      if (documentPartContentsJson.Count > 0) {
        res = commitV4_PostList(Web.Methods.projectAddDocumentPartContents, documentPartContentsJson, branch.uuid);
        if (!res.IsSucceeded) {
          return res;
        }
      }

      progressInitCommit.Increment(step);

      int commit_branch_number = 0;

      var doCommitRes = Web.Request(Web.Methods.projectCommitRevision, out resInfo, new[] {
        Web.PROJECT_ID_TAG, branch.uuid,
        "home_viewpoint_uuid", (branch.home_viewpoint_uuid == null) ? string.Empty : branch.home_viewpoint_uuid,
      });
      if (!resInfo.IsSucceeded) {
        return resInfo;
      }

      try {
        commit_branch_number = doCommitRes["number"].GetInt();

        var author = doCommitRes["author"];
        branch.author = author["email"].GetString();
        var createdString = doCommitRes["created"].ToString();

        branch.created = DateTime.Parse(createdString);
      } catch (Exception ex) {
        Log.Write(ex.ToString());
        return new ResultInfo(Result.FailedJSONAnswer, null, ex);
      }

      progressInitCommit.Increment(step);

      //3_19:
      if (!string.IsNullOrEmpty(branch.branch_folder)) {
        //cleanup temp branch folder 
        foreach (var cnt in all_content) {
          var cnt_pathes = cnt.Pathes();
          for (var content_i = 0; content_i < cnt_pathes; content_i++) {
            if (cnt.IsEmpty(content_i)) {
              //in 3_19 : skip empty pathes
              continue;
            }
            var temp_path = cnt.FullLocalPathByIndex(content_i, branch.branch_folder);
            if (string.IsNullOrEmpty(temp_path) || !File.Exists(temp_path)) {
              continue;
            } else {
              var dst_path = cnt.FullLocalPathByIndex(content_i, string.Empty);
              try {
                if (!File.Exists(dst_path)) {
                  //try move
                  try {
                    ralveto.Utils.EnsureDirectory(dst_path);
                    File.Move(temp_path, dst_path);
                    continue;
                  } catch (Exception ex) {
                    Log.Write(ex.ToString());
                    //try copy
                    File.Copy(temp_path, dst_path, true);
                    continue;
                  }
                }
              } catch (Exception ex) {
                Log.Write(ex.ToString());
              }
            }
          }
        }

        try {
          var tempDir = Path.Combine(Prj4_FolderPath(), branch.branch_folder);
          if (Directory.Exists(tempDir)) {
            Directory.Delete(tempDir, true);
          }
        } catch (Exception ex) {
          Log.Write(ex.ToString());
        }
      }

      res = try_transaction_commit((dbc) => {
        // revision

        var resi = registerRevisionHistory(dbc, "commit", branch);
        if (!resi.IsSucceeded) {
          return resi;
        }

        // assign new rev number

        branch.number = commit_branch_number;

        // scene --> scene 3_19
        var scene_prev = dbc.Table<ralveto.db.Content>().Where(x => x.content_type == ralveto.db.ContentType.scene_3_19).FirstOrDefault();
        if (scene_prev != null) {
          var scene = dbc.Table<ralveto.db.Content>().Where(x => x.content_type == ralveto.db.ContentType.scene_hl).First();
          if (scene.location != null) // valid existing scene
            dbc.Update(scene);
          else
            dbc.Execute("UPDATE Content SET time = " + BelbevikConst.TIME_BEFORE_3_19 + " WHERE type == ?", ralveto.db.ContentType.scene_3_19);
          scene.content_type = ralveto.db.ContentType.scene_3_19;
          dbc.Update(scene);
        }

        //old 3_19:

        var dir = (string.IsNullOrEmpty(branch.uuid) ? "projects" : Website.URL_PROJECTS + "/" + branch.uuid + "/");

        var content_uuid = new List<string> {
          "scene.3_19"
        };

        var hashs = new List<string>();
        List<string> keys = null;

#if !(WINDOWS || EX_MODE)
        fn_PrepareContentHashesForUpload(ref keys, ref hashs, ralveto.db.ContentType.scene_3_19);
#endif

        if ((keys != null) && (keys.Count > 0)) {
          var fileStorages = new List<FileStorage>();
          dbc.CreateTable<FileStorage>();
          for (int i = 0; i < keys.Count; i++) {
            var change_fileStorage = new FileStorage {
              dir = dir + (content_uuid.Count > i ? content_uuid[i] : string.Empty).PathCleanUp(),
              hash = hashs[i],
              mime_type = (i == 0) ? null : "NULL"
            };
            fileStorages.Add(change_fileStorage);
            dbc.Insert(change_fileStorage);
          }
        }

        return ResultInfo.Ok;
      });
      if (res.res != Result.Ok) {
        return res;
      }

      return ResultInfo.Ok;
    }

    private ResultInfo commitV4_PostList<T>(Web.Methods method, List<T> list, string revision_uuid = null) {
      const int maxList = 100;
      var listLength = list.Count;
      var currentIndex = 0;
      var resInfo = new ResultInfo(Result.Ok);
      while (currentIndex < listLength) {
        var countLeft = listLength - currentIndex;
        if (countLeft > maxList) {
          countLeft = maxList;
        }
        var subList = new List<T>(countLeft);
        for (int i = 0; i < countLeft; i++) {
          subList.Add(list[currentIndex++]);
        }
        var requestParams = new Web.RequestParams {
          { "data"},
          { JsonMapper.ToJson(subList) }
        };
        if (String.IsNullOrEmpty(revision_uuid) == false) {
          requestParams.Add("revision_uuid", revision_uuid);
        }
        var answ = Web.Request(method, out resInfo, requestParams.Get());
        if (resInfo.res != Result.Ok) {
          break;
        }
      }
      return resInfo;
    }


    public void tryUpdateLocalStoragePath(string path) {
      if (string.IsNullOrEmpty(path) == false) {
        var prevValue = Prj4_PropAsString(ralveto.db.ProjectPropType.local_storage_path);
        if (!string.Equals(prevValue, path)) {
          Prj4_PropSet(ralveto.db.ProjectPropType.local_storage_path, path);
        }
      }
    }

    public bool updateV4_rollback() {
      var res = try_transaction_commit((dbc) => {
        return ResultInfo.Ok;
      });
      return res.res == Result.Ok;
    }

    static internal ResultInfo updateV4_RequestPage<T>(
      string bucketName, 
      Web.Methods method, 
      int from, 
      int to, 
      int page, 
      ref int pages, 
      out List<T> list) {

      list = null;

      var dt = Web.Request(method, out ResultInfo resInfo, new[] {
          Web.PROJECT_ID_TAG, bucketName,
          "from", from.ToString(),
          "to", to.ToString(),
          "page", page.ToString(),
        });
      if (!resInfo.IsOk) {
        return resInfo;
      }
      if (page == 0) {
        dt.TryGetValue("pages", out pages);
      }

      if (dt.TryGetValue("data", out var jitems) && jitems.IsArray && (jitems.Count > 0)) {
        try {
          list = LitJson.JsonMapper.ToObject<List<T>>(jitems.ToJson());
        } catch (Exception ex) {
          Log.Write(ex.ToString());
          return new ResultInfo(Result.FailedJSONAnswer, null, ex);
        }
      }

      return ResultInfo.Ok;
    }

    public ResultInfo updateV4(int fromRevisionNum, int toRevisionNum,
                                                  ProgressAsyncInterface progress) {

      if (!Prj4_IsEmpty() && !Prj4_PropAsBool(ralveto.db.ProjectPropType.ReCommitTitle)) {
        //request project title
        var resHeader = GetHeader(GetProjectReference(), out var header);

        if (resHeader.IsOk) {
          var updatedProjectTitle = header.Name;
          var projectTitle = Prj4_PropAsString(ralveto.db.ProjectPropType.proj_Title);
          if (!string.Equals(projectTitle, updatedProjectTitle)) {
            Prj4_UpdateTitle(updatedProjectTitle);
          }
        }
      }

      while (true) {
        ralveto.db.ProjectRev last_main_rev = null;
        try_transaction_rollback((dbc) => {
          last_main_rev = Prj4_GetLatestMainCommited(dbc);
          return ResultInfo.Ok;
        });

        if (last_main_rev == null) {
          break;
        }
        if (last_main_rev.number < fromRevisionNum) {
          break;
        } else if (fromRevisionNum == last_main_rev.number) {
          //this is main branch
          var resFootPrint = try_transaction_commit((dbc) => {
            return ResultInfo.Ok;
          });
          if (!resFootPrint.IsOk) {
            Prj4_deleteBranch(last_main_rev, true);
          } else {
            fromRevisionNum++;
          }
        } else if (last_main_rev.number <= toRevisionNum) {
          var to = last_main_rev.number - 1;
          var res = _updateV4(fromRevisionNum, to, progress, false);
          if (!res.IsOk) {
            return res;
          }
          fromRevisionNum = to + 1;
        } else {
          break;
        }
      }

      return _updateV4(fromRevisionNum, toRevisionNum, progress, true);
    }

    private void registerCloudContent(SQLiteConnection dbc, Project.IContent content) {
      if (content == null) {
        return;
      }
      bool hasFootprintTable = Project.isExistTableCloudFileFingerprint(dbc);
      var content_pathes = content.Pathes();
      for (var content_i = 0; content_i < content_pathes; content_i++) {
        string clFilePath = content.CloudPathByIndex(content_i);
        if (string.IsNullOrEmpty(clFilePath)) {
          continue;
        }
        string cl_name_used = clFilePath.ToLowerInvariant();
        var cloud_fingerprint = (long)Hash.Long(cl_name_used);

        var cldContent = dbc.Table<ralveto.db.CloudContent>().Where(row => row.hash == cloud_fingerprint).FirstOrDefault();
        if (cldContent == null) {
          var location = content.GetLocation(content_i);
          var clLocation = new ItemLocation {
            file_name = clFilePath,
            cloud_flags = location.cloud_flags,
            cloud_hash = location.cloud_hash,
            cloud_size = location.cloud_size,
            hash = location.hash,
            size = location.size
          };
          cldContent = new ralveto.db.CloudContent {
            hash = cloud_fingerprint,
            location = ItemLocation.SerializeToBytes(clLocation)
          };
          dbc.Insert(cldContent);
          if (hasFootprintTable) {
            var cldFootprint = new ralveto.db.CloudFileFingerprint {
              hash = cloud_fingerprint
            };
            dbc.Insert(cldFootprint);
          }
        }
      }
    }

  }
}
