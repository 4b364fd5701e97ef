/*
 * Carries out viewpoint, screenshot, track and sheet operations against the cloud web service, and
 * keeps the client's list of such files in step with it. MiscFileOperationExec checks login,
 * connection and project access, then dispatches on file type and operation code. Viewpoint adds
 * and edits go through addOrChangeViewpoint, which turns items into one or more requests with
 * formVPParams and reads batch replies with parseViewpointBatchResult. Viewpoints returned by the
 * server are rebuilt by parseViewpoint. Work_GetMiscFilesList is a worker polled through update():
 * it merges locally loaded files into the shared list, then fetches cloud files on a background
 * delegate and reports added and deleted items through the list events.
 */
using System;
using System.Collections.Generic;

using vim;

using ralveto;

using LitJson;
using System.Text;

namespace amazon.lib
{
	public static partial class RevisionControl
	{
		public partial class MiscFilesWeb : MiscFilesAPI.Web
		{
			/// <summary>
			/// One outgoing request: the operation code that selects the web method, and the
			/// parameters built for it.
			/// </summary>
			class VPParams
			{
				public SMiscFileOperation.Code code;
				public Web.RequestParams prms;
			}
			/// <summary>
			/// Turns viewpoint items into request parameter sets, with each group bounded by
			/// max_per_request, and skips items that have no viewpoint. For changeBatch, items not
			/// yet on the cloud go into a separate group that is sent with the addBatch code, so a
			/// single change batch can produce both edit and add requests.
			/// </summary>
			List<VPParams> formVPParams(List<SMiscFileItem> viewpoints, SMiscFileOperation.Code code)
			{
				var params_list = new List<VPParams>();
				JsonData jviews = new JsonData();
				JsonData jviews_hidden = new JsonData();
				const int max_per_request = 300;//after testing have founded that cloud is unstable when trying to send 1000 viewpoints in one request
				foreach (var mi in viewpoints)
				{
					var vp = mi.viewpoint;
					if (vp == null)
						continue;
					var jView = jviews;
					JsonData jvp = new JsonData();
					// In a batch change, a viewpoint already on the cloud (belbevik_id >= 0) is
					// sent by id with only camera and sections; name, type, uuid and visibility
					// are not resent.
					if (code == SMiscFileOperation.Code.changeBatch && mi.belbevik_id >= 0) {
						jvp["id"] = mi.belbevik_id;
					} else {
						// A changeBatch item with no cloud id cannot be edited by id, so its full
						// data is collected into jviews_hidden, whose requests carry addBatch.
						if (code == SMiscFileOperation.Code.changeBatch && mi.belbevik_id < 0) {
							jView = jviews_hidden;
						}
						jvp["name"] = vp.name;
						jvp["type"] = ((int)vp.viewType).ToString();
						jvp["uuid"] = vp.guid;
						// synchronizable is the inverse of changedByUser, written as "true" or
						// "false"; parseViewpoint reverses it.
						jvp["synchronizable"] = (!vp.changedByUser).ToString().ToLower();
						string desc = formVPExtParams(vp);
						if (!string.IsNullOrEmpty(desc))
							jvp["description"] = desc;
						
						var root = packVisGroup(vp.visibilityRoot);
						if (root != null)
							jvp["visibility"] = LitJson.JsonMapper.ToJson(root);
					}

					// Camera, and sections when present, are sent for every item, including edits
					// sent by id.
					jvp["camera"] = LitJson.JsonMapper.ToJson(vp.camera);
					if (vp.sections != null)
						jvp["sections"] = LitJson.JsonMapper.ToJson(vp.sections);
					jView.Add(jvp);

					// Both groups go to flushVPParams after each item with the 300 limit, and once
					// more after the loop with 0; the hidden group is passed under addBatch in
					// both calls.
					flushVPParams(ref jviews, code, params_list, max_per_request);
					flushVPParams(ref jviews_hidden, SMiscFileOperation.Code.addBatch, params_list, max_per_request);
				}
				flushVPParams(ref jviews, code, params_list, 0);
				flushVPParams(ref jviews_hidden, SMiscFileOperation.Code.addBatch, params_list, 0);
				return params_list;
			}

			/// <summary>
			/// Builds an SViewPoint from one JSON viewpoint and returns its cloud id through
			/// cloudId. name, type and camera are read with the indexer and casts; the other fields
			/// are optional.
			/// </summary>
			SViewPoint parseViewpoint(JsonData jvp, out int cloudId)
			{
				bool syncr = false;
				// A missing synchronizable flag leaves syncr false, so such a viewpoint counts as
				// changed by the user.
				jvp.TryGetValue("synchronizable", out syncr);
				var changedByUser = !syncr;
				string guid;
				// Without a uuid a new Guid is made, so the same server viewpoint gets a different
				// guid on each parse.
				if (!jvp.TryGetValue("uuid", out guid))
					guid = System.Guid.NewGuid().ToString();
				if (!jvp.TryGetValue("id", out cloudId))
					cloudId = -1;//if this field is missed we have local viewpoint
				var viewpoint = new SViewPoint
				{
					name = (string)jvp["name"],
					viewType = (SViewPoint.ViewType)(int)jvp["type"],
					changedByUser = changedByUser,
					camera = LitJson.JsonMapper.ToObject<CameraTransform>((string)jvp["camera"]),
					guid = guid,
				};

				string sections;
				if (jvp.TryGetValue("sections", out sections))
					viewpoint.sections = LitJson.JsonMapper.ToObject<SSections>(sections);

				JsonData jVis;
				// Visibility is read only when it arrives as a JSON string holding a serialized
				// VisGroup; any other shape leaves visibilityRoot unset.
				if (jvp.TryGetValue("visibility", out jVis) && jVis.IsString && !jVis.IsArray)
						viewpoint.visibilityRoot = LitJson.JsonMapper.ToObject<VisGroup>(jVis.ToString());

				JsonData jDesc;
				if (jvp.TryGetValue("description", out jDesc))
				{
					// description may be an object or a string containing JSON, and the string is
					// parsed first. Any exception in this block is caught and logged with the raw
					// text, and fields assigned before the failure stay on the viewpoint.
					try
					{
						if(jDesc.IsString)
							jDesc = LitJson.JsonMapper.ToObject(jDesc.GetString());
						if (jDesc.IsObject)
						{
							int itemPosition;
							jDesc.TryGetValue("itemPosition", out itemPosition);
							viewpoint.itemPosition = itemPosition;
							bool walkMode;
							jDesc.TryGetValue("walkMode", out walkMode);
							viewpoint.walkMode = walkMode;
							string camHeightEx;
							float camHeight;
							jDesc.TryGetValue("cameraHeight", out camHeightEx);
							// float.TryParse gives 0 when cameraHeight is absent or cannot be
							// parsed, so cameraHeight becomes 0 in that case.
							float.TryParse(camHeightEx, out camHeight);
							viewpoint.cameraHeight = camHeight;

							string sheetGuid;
							jDesc.TryGetValue("sheetGuid", out sheetGuid);
							viewpoint.sheetGuid = sheetGuid;
							string sheetPositionJson;
							if(jDesc.TryGetValue("sheetPosition", out sheetPositionJson))
								viewpoint.sheetPosition = LitJson.JsonMapper.ToObject<vim.Vector3>(sheetPositionJson);
							string sheetViewPortId;
							if (jDesc.TryGetValue("sheetViewPortId", out sheetViewPortId))
								viewpoint.sheetViewPortId = sheetViewPortId;

							string owningId;
							if (jDesc.TryGetValue("owningSourceId", out owningId))
								viewpoint.owningSourceId = owningId;
						}
					}
					catch {
						jvp.TryGetValue("description", out string desc);
						Log.Write("ERROR parsing vp desc : '{0}'", desc);
					}
				}

				return viewpoint;
			}

			/// <summary>
			/// Replaces op.out_items with one viewpoint item per element of jData's entities. Each
			/// item carries the cloud id from parseViewpoint (-1 when absent) and a creation time
			/// of now.
			/// </summary>
			void getViews(SMiscFileOperation op, JsonData jData)
			{
				JsonData viewsData = jData["entities"];
				op.out_items = new List<SMiscFileItem>();
				//parse view entities
				foreach(JsonData item in viewsData)
				{
					int cloudId;
					var viewpoint = parseViewpoint(item, out cloudId);

					var misc = new ralveto.Project.MiscFileItem
					{
						guid = viewpoint.guid,
						id = cloudId,
						title = viewpoint.name,
						type = ralveto.Project.FileType.FileType_ViewPoint,
					};
					var mi = misc.create(DateTime.Now);
					mi.viewpoint = viewpoint;
					op.out_items.Add(mi);
				}
			}

			/// <summary>
			/// Reads a batch reply and appends one entry per element, in order, to op.out_items, so
			/// results line up with the items that were sent. A failed element adds null; a
			/// successful one adds an item with the returned id and uuid. The result is Ok if any
			/// element succeeded. Otherwise it is the last failure's result, or Unhandled for an
			/// empty reply. Example: replies [ok, fail "x"] give Ok with the message "x; ".
			/// </summary>
			ResultInfo parseViewpointBatchResult(JsonData view_data, SMiscFileOperation op)
			{
				// Existing items are kept, so the results of several batch requests in one
				// operation accumulate in request order.
				if (op.out_items == null)
					op.out_items = new List<SMiscFileItem>();
				bool items_empty = true;
				Result res = Result.Unhandled;
				string res_messsage = string.Empty;
				foreach (JsonData pr in view_data)
				{
					int jres = (int)pr["result"];
					var r = Web.convertResult(jres);
					if (r != Result.Ok)//fail
					{
						// A raw result code of -2 is reported as Forbidden whatever convertResult
						// maps it to.
						res = (jres == -2) ? Result.Forbidden: r;
						string msg;
						pr.TryGetValue("message", out msg);
						res_messsage += msg;
						res_messsage += "; ";
						Log.Write("{2} : {1}:{0}", msg, r, op.code);
						op.out_items.Add(null);
					}
					else {
						items_empty = false;
						var mi = new SMiscFileItem { type = SMiscFileItem.TypeEnum.ViewPoint };
						var data = pr["data"];
						if (data != null)
						{
							mi.belbevik_id = (int)data["id"];
							string jUuid;
							if (data.TryGetValue("uuid", out jUuid))
								mi.Id = jUuid;
						}
						op.out_items.Add(mi);
					}
				}
				return new ResultInfo(items_empty ? res : Result.Ok, res_messsage);
			}
			/// <summary>
			/// Sends viewpoint adds or edits, taken from op.in_marker for a single item or from
			/// op.in_items for a batch. Requests go out in the order formVPParams built them and
			/// stop at the first failure, and requests sent before that stay applied. A single add
			/// returns the new cloud id in op.out_marker; batch replies fill op.out_items.
			/// </summary>
			ResultInfo addOrChangeViewpoint(SMiscFileOperation op)
			{
				ResultInfo info = new ResultInfo(Result.Unhandled);
				List<VPParams> reqs_params;
				if (op.in_marker != null)
				{
					// The single-item path builds one request whose code is op.code. For
					// setHomeViewpoint it is sent as an add.
					var parameters = formVPParams(op.in_marker.viewpoint, op.in_marker.belbevik_id);
					reqs_params = new List<VPParams> { new VPParams { code = op.code, prms = parameters } };
				}
				else if (op.in_items != null)
					reqs_params = formVPParams(op.in_items, op.code);
				else
					return new ResultInfo(Result.Unhandled, "addOrChangeViewpoint : no data");
				// Cleared so that parseViewpointBatchResult starts a fresh list for this call's
				// batch replies.
				op.out_items = null;
				foreach (var r_params in reqs_params)
				{
					var prms = r_params.prms;
					// Every request is scoped to the project's bucket name.
					prms.Add("project_id", op.projectReference.BucketName);
					Web.Methods meth = Web.Methods.viewpointAdd;
					switch (r_params.code)
					{
						case SMiscFileOperation.Code.add:
						case SMiscFileOperation.Code.setHomeViewpoint:
							if (op.in_marker != null)
								meth = Web.Methods.viewpointAdd;
							else
								return new ResultInfo(Result.BadParameters);
							break;
						// Also reached for the jviews_hidden groups of a changeBatch, not only for
						// a plain addBatch.
						case SMiscFileOperation.Code.addBatch:
							if (op.in_items != null)
								meth = Web.Methods.viewpointAddBatch;
							else
								return new ResultInfo(Result.BadParameters);
							break;
						case SMiscFileOperation.Code.change:
							if (op.in_marker != null)
								meth = op.in_marker.belbevik_id < 0 ? Web.Methods.viewpointAdd : Web.Methods.viewpointEdit;
							else
								return new ResultInfo(Result.BadParameters);
							break;
						case SMiscFileOperation.Code.changeBatch:
							if (op.in_items != null)
								meth = Web.Methods.viewpointEditBatch;
							else
								return new ResultInfo(Result.BadParameters);
							break;
						default:
							return new ResultInfo(Result.BadParameters);
					}
					var jData = Web.Request(meth, out info, prms.Get());
					if (info.res != Result.Ok) {
						return info;
					}
					// Only a single add reads an id back; a single edit leaves out_marker as it
					// was.
					if (meth == Web.Methods.viewpointAdd)
						op.out_marker = new SMiscFileItem { belbevik_id = (int)jData["id"] };
					else if (meth == Web.Methods.viewpointAddBatch || meth == Web.Methods.viewpointEditBatch)
					{
						info = parseViewpointBatchResult(jData, op);
						if (info.res != Result.Ok)
							return info;//partly or none saved
					}
				}
				return info;
			}
			/// <summary>
			/// Runs one operation inside Try and reports the final result to answer, if one is
			/// given.
			/// </summary>
			public override void MiscFileOperationExec(SMiscFileOperation op, Action<Result, SMiscFileOperation> answer)
			{
				var resultInfo = Try(() =>
				{
					var info = new ResultInfo { res = Result.Unhandled };
					// Adding anything other than a viewpoint succeeds without doing any work.
					if (op.code == SMiscFileOperation.Code.add && op.fileType != ralveto.Project.FileType.FileType_ViewPoint)
						return new ResultInfo(Result.Ok);
					// An empty bucket name means the project is not on the cloud, so the operation
					// succeeds without sending any request.
					if (string.IsNullOrEmpty(op.projectReference.BucketName)) {
						info.res = Result.Ok;
					}
					else if (!UserInfo.IsLogin) {
						info.res = Result.LoginFail;
					}
					else if (!Web.LastConnected || !(op.project is BelbevikProject) && (op.fileType == ralveto.Project.FileType.FileType_Track || op.fileType == ralveto.Project.FileType.FileType_Sheet || op.fileType == ralveto.Project.FileType.FileType_Scene && op.code == SMiscFileOperation.Code.setHomeViewpoint)) {
						info.res = Result.LoginFail;
					}
					else
					{
						// The project header is fetched first to check access, and if that fetch
						// fails its result is returned.
						info = BelbevikProject.GetHeader(op.projectReference, out BelbevikProjectInfo pr_info);
						if (info.res != Result.Ok)
							return info;
						if (pr_info.accessLevel == UserHelper.NoAccessValue) {
							return new ResultInfo(Result.NoAccess);
						}
						if (op.fileType == ralveto.Project.FileType.FileType_ViewPoint)//view
						{
							// Batch codes need in_items. Other codes need in_marker with a
							// viewpoint, except delete, load, setHomeViewpoint and list, which
							// check their own data.
							bool badOtherParams = (op.code == SMiscFileOperation.Code.addBatch || op.code == SMiscFileOperation.Code.changeBatch || op.code == SMiscFileOperation.Code.deleteBatch) && op.in_items == null;
							bool badParams = ((op.in_marker == null || op.in_marker.viewpoint == null) && (op.code != SMiscFileOperation.Code.delete && op.code != SMiscFileOperation.Code.load && op.code != SMiscFileOperation.Code.setHomeViewpoint && op.code != SMiscFileOperation.Code.addBatch && op.code != SMiscFileOperation.Code.changeBatch && op.code != SMiscFileOperation.Code.deleteBatch && op.code != SMiscFileOperation.Code.list));

							if (badParams || badOtherParams)
							{
								Log.Write("FAILED : {0} : null data", op);
								info.res = Result.BadParameters;
								if (answer != null)
									answer(info.res, op);
								return info;
							}
							switch (op.code)
							{
								case SMiscFileOperation.Code.add:
								case SMiscFileOperation.Code.change:
								case SMiscFileOperation.Code.addBatch:
								case SMiscFileOperation.Code.changeBatch:
									info = addOrChangeViewpoint(op);
									break;
								case SMiscFileOperation.Code.load:
									// Only a viewpoint saved on the cloud (id >= 0) can be loaded;
									// otherwise the result is Unhandled.
									if (op.in_marker.belbevik_id >= 0)
									{
										var jViewData = Web.Request(Web.Methods.viewpointGet, out info, Web.VIEWPOINT_ID_TAG, op.in_marker.belbevik_id.ToString());
										if (info.res == Result.Ok)
										{
											int cloudId;
											var viewpoint = parseViewpoint(jViewData, out cloudId);
											op.out_marker = new SMiscFileItem { type = SMiscFileItem.TypeEnum.ViewPoint, viewpoint = viewpoint };
										}
									}
									else
										info.res = Result.Unhandled;
									break;
								case SMiscFileOperation.Code.delete:
									if (op.in_marker.belbevik_id >= 0)
									{
										Web.Request(Web.Methods.viewpointRemove, out info, Web.VIEWPOINT_ID_TAG, op.in_marker.belbevik_id.ToString());
									}
									else
										info.res = Result.Ok;//on cloud not saved
									break;
								case SMiscFileOperation.Code.deleteBatch:
									// Only items that have a cloud id are sent. A JsonData with
									// nothing added has no type yet, so its type is tested before
									// Count. If no item qualifies, the result is Ok and no request
									// is sent.
									JsonData jVpIds = new JsonData();
									foreach (var mi in op.in_items)
									{
										if (mi.belbevik_id >= 0)
											jVpIds.Add(mi.belbevik_id);
									}
									if (jVpIds.GetJsonType() != JsonType.None && jVpIds.Count > 0)
									{
										var resObj = Web.Request(Web.Methods.viewpointRemoveBatch, out info, "project_id", op.projectReference.BucketName, "viewpoints", JsonMapper.ToJson(jVpIds));
										if (info.res == Result.Ok)
										{
											info = parseViewpointBatchResult(resObj, op);
										}
									}
									else
										info.res = Result.Ok;
									break;
								case SMiscFileOperation.Code.list:
									var jData = Web.Request(Web.Methods.viewpointList, out info, "project_id", op.projectReference.BucketName);
									if (info.res == Result.Ok)
									{
										getViews(op, jData);
										// After listing, the header is read again so that
										// op.out_marker carries the project's home viewpoint id.
										info = BelbevikProject.GetHeader(op.projectReference, out BelbevikProjectInfo pri);
										if (info.res == Result.Ok)
											op.out_marker = new SMiscFileItem { belbevik_id = pri.viewpoint };
									}	
									break;
								case SMiscFileOperation.Code.setHomeViewpoint:
									// A viewpoint without a cloud id is first saved through
									// addOrChangeViewpoint as a single add, and its new id is then
									// used as home.
									bool canSetHome = op.in_marker.belbevik_id >= 0;
									int homeId = op.in_marker.belbevik_id;
									if (!canSetHome)
									{
										if (op.in_marker.viewpoint == null)
											info.res = Result.BadParameters;
										// info still holds the Ok from GetHeader here, so this
										// step fails only when the viewpoint was null.
										if (info.res == Result.Ok)
										{
											info = addOrChangeViewpoint(op);//try save local viewpoint
											canSetHome = info.res == Result.Ok && op.out_marker != null;
											if (canSetHome)
												homeId = op.out_marker.belbevik_id;
										}
										if (!canSetHome)
											Log.Write("FAILED Send SetHomeViewpoint : no belbevik_id ({0})", op.in_marker.Title);
									}
									if (canSetHome)
										info = changeHomeViewpoint(op.projectReference, homeId.ToString());

									break;
								default:
									RevisionControl.ErrorMessage = string.Format("Unexpected SMiscFileOperation.Code {0}", op);
									info.res = Result.BadParameters;
									break;
							}
						}
						else if (op.fileType == ralveto.Project.FileType.FileType_Scene)//video frame
						{
							switch (op.code)
							{
								//delete video frame
								case SMiscFileOperation.Code.delete:
									if (op.in_marker.belbevik_id >= 0)
									{
										Web.Request(Web.Methods.screenShotDelete, out info, Web.SCREENSHOT_ID_TAG, op.in_marker.belbevik_id.ToString());
									}
									else
										info.res = Result.Ok;//on cloud not saved
									break;
								//get all video frames
								case SMiscFileOperation.Code.list:
									var jData = Web.Request(Web.Methods.screenShotList, out info, Web.PROJECT_ID_TAG, op.projectReference.BucketName);
									if (info.res == Result.Ok)
									{
										op.out_items = new List<SMiscFileItem>();
										foreach (JsonData screenshot in jData)
										{
											string title = (string)screenshot["title"];
											//skip preview video frame
											if (BelbevikProject.isProjectPreviewTitle(title))
												continue;
											var urls = screenshot["url"];
											JsonData jCre;
											// A screenshot without a created value keeps
											// DateTime's default value.
											var cre = new DateTime();
											if (screenshot.TryGetValue("created", out jCre))
											{
												cre = RevisionControl.getDate(jCre);
											}
											//get Guid from low long number of url dependent unique name
											ulong urlHash = Hash.Long((string)urls["small"]);
											// The guid comes from a hash of the small preview url:
											// its eight bytes, lowest first, fill the last eight
											// guid bytes and the rest stay zero. For a hash of
											// 0x0102030405060708 the guid is
											// 00000000-0000-0000-0807-060504030201.
											byte[] guidBytes = new byte[8];
											for (int i = 0; i < guidBytes.Length; i++)
											{
												guidBytes[i] = (byte)urlHash;
												urlHash >>= 8;
											}
											var guid = new Guid(0, 0, 0, guidBytes);
											var corr_item = new SMiscFileItem
											{
												Id = guid.ToString(),
												belbevik_id = screenshot["id"].GetInt(),
												Title = title,
												previewImageLink = (string)urls["small"],
												fullImageLink = (string)urls["original"],
												created = cre,
											};
											op.out_items.Add(corr_item);
										}
									}

									break;
								case SMiscFileOperation.Code.setHomeViewpoint:
									var project = op.project as BelbevikProject;
									// Reaching this requires the project to be a BelbevikProject,
									// as checked in the connection test above.
									info.res = project.putSceneScreenshot();
									break;
								default:
									info.res = Result.BadParameters;
									break;
							}
						}
						//sheet
						else if (op.fileType == ralveto.Project.FileType.FileType_Track || op.fileType == ralveto.Project.FileType.FileType_Sheet)
						{
							// A negative result from GetUser is a failure and is returned as it
							// is; otherwise the operation runs through S3Sample.ProcessExisting
							// with an S3 connection.
							var res = User.GetUser(null, out User user, true, op.projectReference.BucketName);
							if (res < 0) 
							{
								info.res = res;
							}
							else
							{
								Log.StartCounting();
								info = S3Sample.ProcessExisting(user, op.project as BelbevikProject
								, () =>
									{
										switch (op.code)
										{
											case SMiscFileOperation.Code.delete:
												// Delete is allowed only for tracks and sheets, and
												// deleteAll only for sheets; anything else returns
												// Forbidden.
												if(op.fileType == ralveto.Project.FileType.FileType_Track)
													return deleteTracks(op);
												if (op.fileType == ralveto.Project.FileType.FileType_Sheet)
													return deleteSheets(op);
												return new ResultInfo(Result.Forbidden);
											case SMiscFileOperation.Code.deleteAll:
												if (op.fileType == ralveto.Project.FileType.FileType_Sheet)
													return deleteSheets(op);
												return new ResultInfo(Result.Forbidden);
											case SMiscFileOperation.Code.list:
												var changes = TrackOrSheetsGetChanges(op);
												if (changes.res != Result.Ok)
													RevisionControl.ErrorMessage = changes.info;
												return changes;
											default:
												RevisionControl.ErrorMessage = string.Format("Unexpected SMiscFileOperation.Code {0}", op);
												return new ResultInfo(Result.BadParameters, RevisionControl.ErrorMessage);
										}
									}
								, S3Sample.ProcessFlags.ConnectS3, true, null, op.ToString());
							}
						}
						else
						{
							// Other file types are logged and treated as success.
							Log.Write("MiscFileOperationExec : unexpected op type: '{0}'", op);
							info.res = Result.Ok;
						}
					}
					return info;
				}, string.Format("MiscFileOperationExec : {0}", op));
				// answer receives the result returned by Try.
				if (answer != null)
					answer(resultInfo.res, op);
			}
		}

		/// <summary>
		/// Worker that rebuilds the list for one file type step by step. Init merges locally loaded
		/// files, Files raises sheet updates, BeginCloud starts updateMiscFiles on a background
		/// delegate, Cloud polls it and adds new items, and Ended finishes. update() advances one
		/// step per call and returns false once Ended is reached.
		/// </summary>
		internal class Work_GetMiscFilesList : Work
		{
			public ralveto.Project project;
			public ralveto.Project.FileType fileType;
			/// <summary>
			/// The shared list RevisionControl keeps for fileType; items added through this
			/// property land in that list.
			/// </summary>
			List<ralveto.Project.MiscFileItem> List { get { return RevisionControl.GetList(fileType); } }

			enum State { Init, Files, BeginCloud, Cloud, Ended }
			State state;
			List<ralveto.Project.MiscFileItem> deleteList = new List<ralveto.Project.MiscFileItem>();
			Result res;
			RevisionControl.Delegate_SyncMiscFiles func;
			IAsyncResult iar;
			/// <summary>
			/// Viewpoint work hooks the add, delete, change and home-change handlers, and sheet
			/// work hooks sheet updates. MiscFileItemChanged is hooked for every file type.
			/// </summary>
			public override bool start()
			{
				if (fileType == ralveto.Project.FileType.FileType_ViewPoint)
				{
					vim.MiscFilesAPI.Instance.OnMiscFileAdded -= RevisionControl.AddVP;
					vim.MiscFilesAPI.Instance.OnMiscFileAdded += RevisionControl.AddVP;
					vim.MiscFilesAPI.Instance.OnMiscFileDeleted -= RevisionControl.DeleteVP;
					vim.MiscFilesAPI.Instance.OnMiscFileDeleted += RevisionControl.DeleteVP;
					vim.MiscFilesAPI.Instance.OnMiscFileChanged -= RevisionControl.ChangeVP;
					vim.MiscFilesAPI.Instance.OnMiscFileChanged += RevisionControl.ChangeVP;
					vim.MiscFilesAPI.Instance.OnChangeHomeViewpoint -= RevisionControl.ChangeHomeVP;
					vim.MiscFilesAPI.Instance.OnChangeHomeViewpoint += RevisionControl.ChangeHomeVP;

				}
				else if(fileType == ralveto.Project.FileType.FileType_Sheet)
				{
					// Removing the handler before adding it keeps the subscription single when the
					// work is started repeatedly, as is done for the viewpoint handlers above.
					vim.MiscFilesAPI.Instance.OnSheetsUpdated -= RevisionControl.SheetsUpdated;
					vim.MiscFilesAPI.Instance.OnSheetsUpdated += RevisionControl.SheetsUpdated;
				}
				vim.MiscFilesAPI.Instance.OnMiscFileChanged -= RevisionControl.MiscFileItemChanged;
				vim.MiscFilesAPI.Instance.OnMiscFileChanged += RevisionControl.MiscFileItemChanged;

				return true;
			}
			void postAdded(List<ralveto.Project.MiscFileItem> list)
			{
				// Handlers receive a copy of the list, and nothing is raised for an empty list.
				if (OnMiscFilesListAdded != null && list.Count > 0)
					OnMiscFilesListAdded(fileType, new List<ralveto.Project.MiscFileItem>(list));
			}
			void postDeleted(List<ralveto.Project.MiscFileItem> list)
			{
				if (OnMiscFilesListDeleted != null && list.Count > 0)
					OnMiscFilesListDeleted(fileType, new List<ralveto.Project.MiscFileItem>(list));
			}
			/// <summary>
			/// Collects deletions of this file type that happen while the cloud fetch runs; it is
			/// subscribed in updateBeginCloud and removed in updateCloud.
			/// </summary>
			void OnItemDeleted(ralveto.Project.MiscFileItem m)
			{
				if (m.type == fileType)
					deleteList.Add(m);
			}
			void updateInit()
			{
				// All four collections are cleared whatever fileType is.
				screenshots.Clear();
				tracks.Clear();
				sheets.Clear();
				views.Clear();
				var list = List;//server
				// Locally loaded files of this type are appended to the shared list and reported
				// as added.
				var ll = new List<ralveto.Project.MiscFileItem>(vim.MiscFilesAPI.Instance.GetAllLoaded(fileType));//local
				foreach (var f in ll)
				{
					if (f.type != fileType)
						continue;
					list.Add(f);
				}
				postAdded(list);
				state = State.Files;
			}
			void updateFiles()
			{
				if (fileType == ralveto.Project.FileType.FileType_Sheet && RevisionControl.OnSheetsUpdated != null)
				{
					// The sheet update callback is queued through workersQueue instead of being
					// called here.
					workersQueue.AddAnswer(() => RevisionControl.OnSheetsUpdated());
				}
				state = State.BeginCloud;
			}
			void updateBeginCloud()
			{
				deleteList.Clear();
				// Without a login, or for a local project, the cloud step is skipped.
				if (!UserInfo.IsLogin || !(project is BelbevikProject))
				{
					Log.Write("{0} : MiscFilesList.updateBeginCloud : terminated ({1})", fileType, !UserInfo.IsLogin ? "No login" : "project is local");
					state = State.Ended;
				}
				else
				{
					vim.MiscFilesAPI.Instance.OnMiscFileDeleted += OnItemDeleted;
					func = RevisionControl.updateMiscFiles;
					// The fetch runs asynchronously, and its result is collected through EndInvoke
					// in updateCloud or endWaitCancel.
					iar = func.BeginInvoke(project, fileType, out res, null, null);
					state = State.Cloud;
				}
			}
			void updateCloud()
			{
				// Polled on each update until the background fetch completes.
				if (!iar.IsCompleted)
					return;
				Result res;
				var miscFilesEx = func.EndInvoke(out res, iar);
				state = State.Ended;
				iar = null;
				// On failure the error event is raised and no items are posted.
				if(res != Result.Ok)
				{
					if (RevisionControl.OnMiscFilesBelbeVikror != null)
						RevisionControl.OnMiscFilesBelbeVikror(res);
					state = State.Ended;
					iar = null;
					return;
				}
				var list = new List<ralveto.Project.MiscFileItem>();
				var qList = List;
				foreach(var i in miscFilesEx)
				{
					var lIndex = RevisionControl.MiscFilesListIndexOf(i.Key, fileType);
					// Only items of this file type whose key is not yet in the list are added, so
					// items already merged from local files are not duplicated.
					if (i.type != fileType)
						continue;
					if (lIndex < 0)
					{
						qList.Add(i);
						list.Add(i);
					}
				}
				
				postAdded(list);
				// Deletions seen during the fetch are reported after the additions.
				postDeleted(deleteList);
				vim.MiscFilesAPI.Instance.OnMiscFileDeleted -= OnItemDeleted;
			}


			void updateEnded()
			{
				Log.Write("{1} : Request_GetMiscFilesList.updateEnded : {0}", RevisionControl.GetList(fileType).Count, fileType);
			}

			public override bool update(out float progress)
			{
				progress = 0;
				switch (state)
				{
					case State.Init:
						updateInit();
						break;
					case State.Files:
						updateFiles();
						break;
					case State.BeginCloud:
						updateBeginCloud();
						break;
					case State.Cloud:
						updateCloud();
						break;
					case State.Ended:
						updateEnded();
						return false;
				}
				return true;
			}
			/// <summary>
			/// When the work is cancelled while a fetch is in flight, it is queued to wait for that
			/// fetch.
			/// </summary>
			public override void end(bool canceled)
			{
				if (canceled && iar != null)
					RevisionControl.workersQueue.AddWaitCancel(this);
			}
			/// <summary>
			/// Returns true while the fetch is still running; once it has completed, ends it and
			/// returns false.
			/// </summary>
			public override bool endWaitCancel()
			{
				if (iar == null)
					return false;
				if (!iar.IsCompleted)
					return true;
				var res = func.EndInvoke(out this.res, iar);
				iar = null;
				return false;
			}
		}
	}
}
