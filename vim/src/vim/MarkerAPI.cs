/*
 * MarkerAPI keeps the state of the open project: its markers, team, tags, clash-property tallies,
 * local cache, web client and project location. Subscribers are told of changes through the public
 * events. The marker events are also wired to a background queue, which web_background_step drains
 * one marker at a time, requesting missing snapshot and attachment files from the cache or server
 * one request per call. The coordinate helpers map points, vectors and planes between world and
 * project-local space whenever a ProjectLocation is set, and otherwise return their input
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using ralveto;
using amazon.lib;

namespace vim
{
	public partial class MarkerAPI
	{
		private const string lastAccessFileName = "project_lastAccess";

		public event Action<ProjectReference> OnShareDataStoped;
		public event Action OnProjectAfterLoad;
		public event Action OnProjectBeforeClose;
		public event Action OnProjectAfterClose;
		public event Action OnTeamChanged;
		public event Action OnTagsChanged;
		public event Action<Marker.ClashProp> OnClashPropChanged;
		public event Action OnClashesExistChanged;
		public event Action OnPermissionsChanged;
		public event Action OnMarkersChanged;
		public event Action<bool> OnCacheChanged;
		public event Action<ResultInfo,int> OnSyncList;
		public event Action<bool> OnUploading;
		public event Action<List<Marker>> OnMarkersAdded;
		public event Action<Marker,Marker.Field> OnMarkerChanged;
		public event Action<Marker> OnMarkerDeleted;
		public event Action<Marker,List<Marker.Comment>> OnMarkerAddedComments;
		public event Action<int> OnMarkersUnreadedComments;
		public event Action<SMarkerOperation> OnMarkerOperation;

		/// <summary>
		/// GUIDs still waiting for prefetch; web_background_step pops them from the end, so the
		/// most recently queued marker is processed first.
		/// </summary>
		private List<Guid> background_markers = new List<Guid>();
		/// <summary>
		/// Marker currently being prefetched; Guid.Empty means none, and the step loop then takes
		/// the next GUID from the queue.
		/// </summary>
		private Guid background_marker = Guid.Empty;
		/// <summary>
		/// Index into the current marker's Comments list while the state machine walks its
		/// attachment comments.
		/// </summary>
		private int background_currentComment;


		/// <summary>
		/// Stage reached for the current marker, so the next call to web_background_step resumes
		/// where the last request left off.
		/// </summary>
		private BackgroundState background_state;

		private MProjectLocation mprojectLocation;
		private ProjectLocation projectLocation;
		private Web web;
		private Cache cache;
		private ProjectReference projectReference;
		private Project project;
		private List<Project.TeamUser> team;
		private bool team_changed;
		private Dictionary<Guid, Marker> markersMap;
		private List<Marker> markersList;
		private List<string> tagsList;
		private bool syncList_execute;
		private bool syncList_executed;
		private bool syncList_requestResync;
		private List<SMarkerOperation> cacheOpInExecSyncList;
		private bool uploading;
		private SMarkerOperation upload_op;
		private Dictionary<Guid, SMarkerOperation> upload_ops;
		private int markersUnreadedComments;
		private bool enable_events;
		private bool read_only;
		private int clashesCount;
		private List<string>[] clashPropsLists;
		private Dictionary<string, int>[] clashPropsCounts;
		private Dictionary<ProjectReference, SProjectLastAccess> lastAccessMap;
		private DateTime lastAccessMap_updateTime;

		protected internal MarkerAPI()
		{
			web = new Web();
			cache = new Cache();
			team = new List<Project.TeamUser>();
			markersMap = new Dictionary<Guid, Marker>();
			markersList = new List<Marker>();
			tagsList = new List<string>();
			upload_ops = new Dictionary<Guid, SMarkerOperation>();
			// Starts at -1, which no real count of unread comments can equal.
			markersUnreadedComments = -1;
			lastAccessMap = new Dictionary<ProjectReference, SProjectLastAccess>();
			// MinValue is earlier than any real timestamp.
			lastAccessMap_updateTime = DateTime.MinValue;

			// background load
			OnMarkersAdded += background_add_markers;
			OnMarkerAddedComments += background_add_comments;
			OnMarkerDeleted += background_delete_marker;

			// clash properties
			clashPropsLists = new List<string>[(int)Marker.ClashProp.Num];
			clashPropsCounts = new Dictionary<string, int>[(int)Marker.ClashProp.Num];

			for(int i = 0; i < (int)Marker.ClashProp.Num; i++)
			{
				clashPropsLists[i] = new List<string>();
				clashPropsCounts[i] = new Dictionary<string, int>();
			}
		}

		private void background_open_project()
		{
			// Queues every marker already loaded, as if they had all just been added.
			background_add_markers(markersList);
		}

		private void background_add_markers(List<Marker> list)
		{
			// Only cloud projects have files to prefetch; for local projects the queue stays
			// empty.
			if(!projectReference.IsCloudProject())
				return;

			foreach(Marker m in list)
			{
				// Appends without checking for duplicates, unlike the comments handler below,
				// which adds a GUID only when it is absent.
				background_markers.Add(m.GUID);
			}
		}

		private void background_add_comments(Marker m, List<Marker.Comment> list)
		{
			if(!projectReference.IsCloudProject())
				return;

			int i = background_markers.IndexOf(m.GUID);
			if(i < 0)
				background_markers.Add(m.GUID);
		}

		/// <summary>
		/// Removes only the first queued occurrence, and drops the marker in progress so the step
		/// loop stops touching it.
		/// </summary>
		private void background_delete_marker(Marker m)
		{
			if(!projectReference.IsCloudProject())
				return;

			int i = background_markers.IndexOf(m.GUID);
			if(i >= 0)
				background_markers.RemoveAt(i);

			if(background_marker == m.GUID)
			{
				background_marker = Guid.Empty;
			}
		}

		/// <summary>
		/// Returns true when it has issued a download request or the cache log still has entries,
		/// and false once there is nothing left to fetch or prefetching does not apply.
		/// </summary>
		private bool web_background_step()
		{
			if(projectReference == null || !projectReference.IsCloudProject())
				return false;

			if(!web.MarkerWebOperationEnabled())
				return false;

			// Pending cache-log entries take precedence: this call returns true and downloads
			// nothing.
			if(cache.getLog().Count > 0)
				return true;

			while(true)
			{
				if(background_marker != Guid.Empty)
				{
					string filename;
					Marker m = GetLoaded(background_marker);

					// A marker that is no longer loaded is skipped, and the loop moves on to the
					// next queued GUID.
					if(m == null)
					{
						background_marker = Guid.Empty;
					}

					while(background_marker != Guid.Empty)
					{
						// Each case advances background_state before it may return, so a request
						// is made once per stage; a stage whose file is already cached or has no
						// link falls straight through to the next stage within the same call.
						switch(background_state)
						{
						case BackgroundState.Start:
							background_state = BackgroundState.SnapshotSmall;
							if(m.snapshot != null)
							{
								var links = m.snapshot.Links;
								if(!string.IsNullOrEmpty(links.Small))
								{
									SMarker sm = Marker.api.getCache().Get(m.GUID);
									if(sm == null || !Marker.api.getCache().GetSnapshotFile(sm, true, out filename))
									{
										Marker.api.RequestSnapshot(m, true);
										return true;
									}
								}
							}
							break;
						case BackgroundState.SnapshotSmall:
							background_state = BackgroundState.Snapshot;
							if(m.snapshot != null)
							{
								if(!string.IsNullOrEmpty(m.snapshot.Links.Original))
								{
									SMarker sm = Marker.api.getCache().Get(m.GUID);
									if(sm == null || !Marker.api.getCache().GetSnapshotFile(sm, false, out filename))
									{
										Marker.api.RequestSnapshot(m, false);
										return true;
									}
								}
							}
							break;
						case BackgroundState.Snapshot:
							// With no comments the marker is finished; otherwise the walk over
							// comments starts at index 0.
							if(m.Comments != null && m.Comments.Count > 0)
							{
								background_currentComment = 0;
								background_state = BackgroundState.Comment;
							}
							else
							{
								background_marker = Guid.Empty;
							}
							break;
						case BackgroundState.Comment:
							if(background_currentComment >= m.Comments.Count)
							{
								background_marker = Guid.Empty;
							}
							else
							{
								Marker.Comment c = m.Comments[background_currentComment];
								// Non-attachment comments only advance the index and stay in the
								// Comment state; an attachment goes through AttachmentSmall and
								// Attachment, then returns here with the index incremented.
								if(c is Marker.BaseAttachmentComment) // is attachment, load
								{
									Marker.BaseAttachmentComment a = c as Marker.BaseAttachmentComment;
									background_state = BackgroundState.AttachmentSmall;
									var links = a.Links;
									if(!string.IsNullOrEmpty(links.Small))
									{
										SMarker sm = Marker.api.getCache().Get(m.GUID);
										SMarker.Comment scom = a.create();
										if(sm == null || !Marker.api.getCache().GetAttachmentFile(sm, scom, true, out filename))
										{
											Marker.api.RequestAttachment(m, a, true);
											return true;
										}
									}
								}
								else
								{
									background_currentComment++;
								}
							}
							break;
						case BackgroundState.AttachmentSmall:
							{
								Marker.BaseAttachmentComment a = m.Comments[background_currentComment] as Marker.BaseAttachmentComment;
								background_state = BackgroundState.Attachment;

								if(!string.IsNullOrEmpty(a.Links.Original))
								{
									SMarker sm = Marker.api.getCache().Get(m.GUID);
									SMarker.Comment scom = a.create();
									if(sm == null || !Marker.api.getCache().GetAttachmentFile(sm, scom, false, out filename))
									{
										Marker.api.RequestAttachment(m, a, false);
										return true;
									}
								}
							}
							break;
						case BackgroundState.Attachment:
							background_state = BackgroundState.Comment;
							background_currentComment++;
							break;
						}
					}
				}

				if(background_markers.Count == 0)
					break;

				// Pops from the end of the list and resets the per-marker state, so the walk
				// starts again at Start for this marker.
				background_marker = background_markers[background_markers.Count - 1];
				background_markers.RemoveAt(background_markers.Count - 1);

				background_currentComment = 0;
				background_state = BackgroundState.Start;
			}

			return false;
		}

		private void background_clear()
		{
			background_markers.Clear();
			background_marker = Guid.Empty;
		}

		public SMarker.Vector3 PointToLocal(SMarker.Vector3 p)
		{
			if(projectLocation == null)
				return p;

			return projectLocation.PointConvert(p, true);
		}
		public SMarker.Vector3 PointToWorld(SMarker.Vector3 p)
		{
			if(projectLocation == null)
				return p;

			return projectLocation.PointConvert(p, false);
		}
		public SMarker.Vector3 VectorToLocal(SMarker.Vector3 v)
		{
			if(projectLocation == null)
				return v;

			return projectLocation.VectorConvert(v, true);
		}
		public SMarker.Vector3 VectorToWorld(SMarker.Vector3 v)
		{
			if(projectLocation == null)
				return v;

			return projectLocation.VectorConvert(v, false);
		}
		public SMarker.Plane PlaneToLocal(SMarker.Plane p)
		{
			if(projectLocation == null)
				return p;

			return projectLocation.PlaneConvert(p, true);
		}
		public SMarker.Plane PlaneToWorld(SMarker.Plane p)
		{
			if(projectLocation == null)
				return p;

			return projectLocation.PlaneConvert(p, false);
		}

		public Marker.Vector3 PointToLocal(Marker.Vector3 p)
		{
			if(projectLocation == null)
				return p;

			return new Marker.Vector3(projectLocation.PointConvert(p.createVector3(), true));
		}
		public Marker.Vector3 PointToWorld(Marker.Vector3 p)
		{
			if(projectLocation == null)
				return p;

			return new Marker.Vector3(projectLocation.PointConvert(p.createVector3(), false));
		}
		public Marker.Vector3 VectorToLocal(Marker.Vector3 v)
		{
			if(projectLocation == null)
				return v;

			return new Marker.Vector3(projectLocation.VectorConvert(v.createVector3(), true));
		}
		public Marker.Vector3 VectorToWorld(Marker.Vector3 v)
		{
			if(projectLocation == null)
				return v;

			return new Marker.Vector3(projectLocation.VectorConvert(v.createVector3(), false));
		}
		public Marker.Plane PlaneToLocal(Marker.Plane p)
		{
			if(projectLocation == null)
				return p;

			// Copies the plane into SMarker form so that ProjectLocation can convert it, then
			// copies the result back into a Marker.Plane.
			SMarker.Plane v = new SMarker.Plane();
			v.normal = p.normal.createVector3();
			v.dist = p.dist;
			v = projectLocation.PlaneConvert(v, true);

			return new Marker.Plane()
			{
				normal = new Marker.Vector3(v.normal),
				        dist = v.dist
			};

		}
		public Marker.Plane PlaneToWorld(Marker.Plane p)
		{
			if(projectLocation == null)
				return p;

			SMarker.Plane v = new SMarker.Plane();
			v.normal = p.normal.createVector3();
			v.dist = p.dist;
			v = projectLocation.PlaneConvert(v, false);

			return new Marker.Plane()
			{
				normal = new Marker.Vector3(v.normal),
				        dist = v.dist
			};
		}

		public MProjectLocation GetProjectLocation()
		{
			return mprojectLocation;
		}

		/// <summary>
		/// Converts an MProjectLocation into the ProjectLocation used by the conversion helpers;
		/// passing null clears both.
		/// </summary>
		public void SetProjectLocation(MProjectLocation _p)
		{
			// Only a change from no location to a location counts as an update, and that triggers
			// UpdateLocalCoordSystem when local coordinates are active.
			bool _updated = mprojectLocation == null;
			mprojectLocation = _p;

			if(_p != null)
			{
				projectLocation = new ProjectLocation(_p.EastWest, _p.NorthSouth, _p.Angle, _p.Elevation);
			}
			else
			{
				_updated = false;
				projectLocation = null;
			}

			if(_updated && IsLocalCoordSystem)
				Marker.api.UpdateLocalCoordSystem();
		}

		private void setV3(ref SMarker.Vector3 v3, float _x, float _y, float _z)
		{
			v3.x = _x;
			v3.y = _y;
			v3.z = _z;
		}

		/// <summary>
		/// Rotates about Z by the project angle, which Math.Sin takes in radians, and offsets by
		/// the east-west, north-south and elevation values; up and forward are only rotated. For
		/// fromWorld every value is negated and the translation is applied before the rotation,
		/// which inverts the forward transform.
		/// </summary>
		private void convertToWorld(ref SMarker.Vector3 center, ref SMarker.Vector3 forward, ref SMarker.Vector3 up, bool fromWorld)
		{
			if(mprojectLocation == null)
				return;
			// The sign k flips all offsets and the angle at once for the world-to-local direction.
			int k = fromWorld ? -1 : 1;
			double x = k, y = k, z = k, a = k;

			if(mprojectLocation != null)
			{
				x *= mprojectLocation.EastWest;
				y *= mprojectLocation.NorthSouth;
				z *= mprojectLocation.Elevation;
				a *= mprojectLocation.Angle;
			}

			// rotation
			double __s = Math.Sin(a);
			double __c = Math.Cos(a);

			// translate
			if(fromWorld)
				setV3(ref center, center.x + (float)x,  center.y + (float)y, center.z + (float)z);

			// center rotate
			setV3(ref center, (float)((center.x * __c) - (center.y * __s)), (float)((center.x * __s) + (center.y * __c)), (float)(center.z));

			// translate
			if(!fromWorld)
				setV3(ref center, center.x + (float)x,  center.y + (float)y, center.z + (float)z);

			// up rotate
			setV3(ref up, (float)((up.x * __c) - (up.y * __s)), (float)((up.x * __s) + (up.y * __c)), (float)(up.z));

			// forward rotate
			setV3(ref forward, (float)((forward.x * __c) - (forward.y * __s)), (float)((forward.x * __s) + (forward.y * __c)), (float)(forward.z));

		}

		/// <summary>
		/// One foot is 0.3048 m, so 10 ft gives 3.048 m; M2Foot divides by the same factor.
		/// </summary>
		private float Foot2M(float foot)
		{
			return (float)foot * 0.3048f;
		}

		private float M2Foot(float m)
		{
			return (float)m / 0.3048f;
		}

		/// <summary>
		/// Builds an empty BCF file, fills it through the overload that takes the file object, and
		/// returns the result of saving it to file_name.
		/// </summary>
		protected internal bool ExportToBCF(List<Marker> markers, string file_name)
		{
			bcf.BCFFile f = new bcf.BCFFile();
			ExportToBCF(markers, f);
			return f.Save(file_name);
		}
	}
}
