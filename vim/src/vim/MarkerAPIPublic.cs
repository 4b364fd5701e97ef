using System;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using amazon.lib;
using ralveto;
#if !NETFRAMEWORK_3_5
#endif

namespace vim
{
	public partial class MarkerAPI
	{
		// ///////////////////////////////////////////////////////
		//
		// EXPORT FILE
		//
		public partial class ExportFile
	    {
			public void Cancel()
			{
				if(result.IsOk)
				{
					result = new ResultInfo(Result.UserCancel);

					foreach(var kv in itemsMap)
						kv.Value.Cancel();
				}
			}

			private void reportEnd(ResultInfo res)
			{
				result = res;
				progress = 1f;
				IsEnded = true;

				if(on_end != null)
					on_end(result);
			}

			private void reportProgress()
			{
				if(IsEnded)
					return;

				float p = processedMarkers*1f/markers.Count;
				if(progress!=p)
				{
					progress = p;

					if(on_progress != null && !on_progress(progress))
						Cancel();
				}
			}

			private void writeFile()
			{
				bool ok;
				if(!string.IsNullOrEmpty(file_name))
				{
					if(asBCF) ok = Marker.api.ExportToBCF(markers, file_name);
					else ok = Marker.api.Export(markers, file_name);
				}
				else
					ok = true;

				if(ok)
					result = ResultInfo.Ok;
				else
					result = new ResultInfo(Result.IOError);
				
				reportEnd(result);
			}

			private void itemEnd(ResultInfo res)
			{
				processedMarkers++;
				reportProgress();

				if(result.IsOk && !res.IsOk) result = res;

				if(result.IsOk)
				{
					if(currentMarker < markers.Count)
					{
						itemStart();
					}
					else if(processedMarkers == markers.Count)
					{
						writeFile();
					}
				}
				else if(itemsMap.Count == 0)
				{
					reportEnd(result);
				}
			}

			private void itemStart()
			{
				Marker m = markers[currentMarker++];
				new Item(this, m);
			}

			private void start()
			{
				if(!Marker.api.IsEnable() || Marker.api.CurrentProjectReference() == null)
				{
					reportEnd(new ResultInfo(Result.UnexpectedError));
					return;
				}

				if(markers.Count == 0)
				{
					reportEnd(ResultInfo.Ok);
					return;
				}

				if(!Marker.api.CurrentProjectReference().IsCloudProject() || !Marker.api.GetWebAPI().MarkerWebOperationEnabled())
				{
					writeFile();
					return;
				}

				currentMarker = 0;
				result = ResultInfo.Ok;
				progress = 0f;

				if(on_progress != null && !on_progress(progress))
				{
					Cancel();
					reportEnd(result);
				}

				int parallel = ServicePointManager.DefaultConnectionLimit / 2;
				if(parallel < 1)
					parallel = 1;

				while(itemsMap.Count < parallel && currentMarker < markers.Count && result.IsOk)
					itemStart();
			}

			class Item
			{
				enum SubState
				{
					Start, Sync, SnapshotSmall, Snapshot, Comment, AttachmentSmall, Attachment
				}

				private ExportFile parent;
				private SubState subState;
				private ProgressAsyncInterface progress;
				private Marker m;
				private int currentComment;

				public Item(ExportFile parent, Marker m)
				{
					parent.itemsMap.Add(m.GUID, this);

					this.parent = parent;
					this.m = m;

					subState = SubState.Start;
					currentComment = 0;

					loop(ResultInfo.Ok);
				}

				public void Cancel()
				{
					if(progress!=null)
						progress.CancelRequest();
				}

				private void end(ResultInfo result)
				{
					parent.itemsMap.Remove(m.GUID);

					parent.itemEnd(result);
				}

				private void loop(ResultInfo res)
				{
					if(!parent.result.IsOk)
					{
						end(parent.result);
						return;
					}

					if(!res.IsOk)
					{
						end(res);
						return;
					}

					string path;
					int v;
					while(true)
					{
						progress = null;

						switch(subState)
						{
							case SubState.Start:
								subState = SubState.Sync;

								v = m.LastRequestOrderComments;
								if(v<m.LastOrderComments)
								{
									Marker.api.SyncComments(m, stepMarkerSync);
									return;
								}
								break;

							case SubState.Sync:
								subState = SubState.SnapshotSmall;

								if(m.snapshot!=null)
								{
									var lt = m.snapshot.Links;
									if(!string.IsNullOrEmpty(lt.Small))
									{
										SMarker sm = Marker.api.getCache().Get(m.GUID);
										if(sm==null || !Marker.api.getCache().GetSnapshotFile(sm, true, out path))
										{
											progress = new ProgressAsyncBase();
											Marker.api.RequestSnapshot(m, true, stepSnapshot, progress);
											return;
										}
									}
								}
								break;

							case SubState.SnapshotSmall:
								subState = SubState.Snapshot;

								if(m.snapshot!=null)
								{
									if(!string.IsNullOrEmpty(m.snapshot.Links.Original))
									{
										SMarker sm = Marker.api.getCache().Get(m.GUID);
										if(sm==null || !Marker.api.getCache().GetSnapshotFile(sm, false, out path))
										{
											progress = new ProgressAsyncBase();
											Marker.api.RequestSnapshot(m, false, stepSnapshot, progress);
											return;
										}
									}
								}
								break;

							case SubState.Snapshot:
								{
									if(parent.asBCF)
									{
										MainThreadActions.Add(()=>end(res));
										return;
									}

									if(m.Comments!=null && m.Comments.Count>0)
									{
										currentComment = 0;
										subState = SubState.Comment;
									}
									else
									{
										MainThreadActions.Add(()=>end(res));
										return;
									}
									break;
								}

							case SubState.Comment:
							{
								if(currentComment >=m.Comments.Count)
								{
									MainThreadActions.Add(()=>end(res));
									return;
								}

								Marker.Comment c = m.Comments[currentComment];
								var a = c as Marker.BaseAttachmentComment;
								if(a!=null)
								{
									subState = SubState.AttachmentSmall;

									var lt = a.Links;
									if(!string.IsNullOrEmpty(lt.Small))
									{
										SMarker sm = Marker.api.getCache().Get(m.GUID);
										var sa = a.create();
										if(sm==null || !Marker.api.getCache().GetAttachmentFile(sm, sa, true, out path))
										{
											progress = new ProgressAsyncBase();
											Marker.api.RequestAttachment(m, a, true, stepAttachment, false, progress);
											return;
										}
									}
								}
								else
								{
									currentComment++;
								}
								break;
							}

							case SubState.AttachmentSmall:
							{
								var a = m.Comments[currentComment] as Marker.BaseAttachmentComment;
								subState = SubState.Attachment;

								if(!string.IsNullOrEmpty(a.Links.Original))
								{
									SMarker sm = Marker.api.getCache().Get(m.GUID);
									var sa = a.create();
									if(sm==null || !Marker.api.getCache().GetAttachmentFile(sm, sa, false, out path))
									{
										progress = new ProgressAsyncBase();
										Marker.api.RequestAttachment(m, a, false, stepAttachment, false, progress);
										return;
									}
								}
								break;
							}

							case SubState.Attachment:
								subState = SubState.Comment;
								currentComment++;
								break;
						}
					}
				}

				private void stepMarkerSync(ResultInfo res, int p, Marker m)
				{
					if(p==100)
						loop(res);
				}

				private void stepSnapshot(ResultInfo res, string path)
				{
					loop(res);
				}
				private void stepAttachment(ResultInfo res, string path)
				{
					loop(res);
				}
			}
	    }

		enum BackgroundState
		{
			Start,
			Sync,
			SnapshotSmall,
			Snapshot,
			Comment,
			AttachmentSmall,
			Attachment,
		}
	}
}
