/*
 * Holds one issue marker in memory and converts it to and from the SMarker transfer form. from
 * copies an SMarker in and returns Field flags naming what changed, while to and create write it
 * back out, with camera, plane, sheet and clash coordinates converted through the shared MarkerAPI
 * when the local coordinate system is on. Each editable field keeps its own timestamp, which its
 * setter sets to offset-adjusted UTC time whenever the value changes. diff then uses those
 * timestamps and the permission checks of a MarkerAPI.Cache to decide, field by field, whether a
 * local edit goes to the server copy or is replaced by it. Comments are kept in a list that
 * insertComments holds in Id order, and the clash helpers answer filter queries over the clash
 * items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;

namespace vim {
	public class Marker
	{
		/// <summary>
		/// diff adds this tag to a clash marker when the marker's status is moved back from Closed,
		/// and removes it when the marker is closed again.
		/// </summary>
		public const string TAG_CLASH_REVERTED = "Clash Reverted";

		#region public Marker

		/// <summary>
		/// Runs from with onlyChanges false, so every header and timestamped field is copied even
		/// when it holds zero or MinValue. Unread counters are copied, and comments are taken when
		/// the SMarker has them.
		/// </summary>
		public Marker(SMarker s) {
			from(s, false, true, true);
		}
		/// <summary>
		/// Exposes the from options; see from for what each flag skips.
		/// </summary>
		public Marker(SMarker s, bool onlyChanges, bool includeUndears, bool includeComments, bool onlyPublic = false) {
			from(s, onlyChanges, includeUndears, includeComments, onlyPublic);
		}

		/// <summary>
		/// Creates a new local marker. The assignments go through the property setters, so Reporter
		/// and Assigned get a current timestamp when reporter is non-null. Watchers always gets
		/// one, because a new list never equals a null one. Deadline gets none because MinValue
		/// equals its default, and Markups gets one only when a list is passed. The reporter starts
		/// as both the assignee and the only watcher, and Version starts at 1.
		/// </summary>
		public Marker(Guid GUID, string reporter, CameraTransform camera, Snapshot snapshot,
			List<Selection> selections = null, List<Plane> sectioncuts = null, Sheet sheet = null, Clash clash = null, List<Markup> markups = null) {
			
			this.GUID = GUID;
			// Created uses the same offset-adjusted UTC clock as every field timestamp in this
			// class.
			Created = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
			Reporter = reporter;
			Camera = camera;
			this.snapshot = snapshot;
			Selections = selections;
			Sectioncuts = sectioncuts;
			this.sheet = sheet;
			this.clash = clash;
			Assigned = reporter;
			Watchers = new List<string>() { reporter };
			Deadline = DateTime.MinValue;
			Markups = markups;
			MarkupsCommentGUID = Guid.Empty;
			this.Version = 1;
		}

		/// <summary>
		/// Same as above, with a newly generated GUID.
		/// </summary>
		public Marker(string reporter, CameraTransform camera, Snapshot snapshot,
			List<Selection> selections = null, List<Plane> sectioncuts = null, Sheet sheet = null, Clash clash = null, List<Markup> markups = null) :
			this(Guid.NewGuid(), reporter, camera, snapshot,
			     selections, sectioncuts, sheet, clash, markups) {
		}

		/// <summary>
		/// Builds a partial marker from the payload of a DiffComment. Only the fields a diff can
		/// carry are filled, and they are written straight into the backing fields, so no
		/// timestamps are set and the header (Id, GUID, camera and the rest) stays at its defaults.
		/// A null list on the payload stays null rather than becoming an empty list.
		/// </summary>
		public Marker(SMarker.Diff s) {
			reporter = s.reporter;

			if (s.lines != null) {
				lines = new List<Line>(s.lines.Count);
				foreach (var li in s.lines)
					lines.Add(new Line(li));
			} else
				lines = null;

			title = s.title;

			// Status and visibility are cast by numeric value, so the two enum families have to
			// keep matching member order.
			status = (StatusEnum)s.status;

			assigned = s.assigned;

			if (s.watchers != null) {
				watchers = new List<string>(s.watchers.Count);
				foreach (var w in s.watchers)
					watchers.Add(w);
			} else {
				watchers = null;
			}

			visibility = (VisibilityEnum)s.visibility;

			if (s.tags != null) {
				tags = new List<string>(s.tags.Count);
				foreach (var t in s.tags)
					tags.Add(t);
			} else {
				tags = null;
			}

			deadline = s.deadline;
		}

		#endregion
		#region Marker Diff Utils

		/// <summary>
		/// Every clash query below returns false or null when no clash is attached.
		/// </summary>
		public bool IsExistClash() {
			return !(this.clash == null);
		}

		/// <summary>
		/// Returns true only when each value in vals matches the property on at least one clash
		/// item; different values may match different items. An empty vals list gives true whenever
		/// a clash exists. Example: vals ["A","B"] with one item at Level A and another at Level B
		/// gives true for ClashProp.Level.
		/// </summary>
		public bool IsExistAllClashProps(ClashProp prop, List<string> vals) {
			
			if(this.clash == null)
				return false;

			foreach(var val in vals)
				if(!IsExistClashProp(prop, val))
					return false;
			
			return true;
		}

		/// <summary>
		/// Returns on the first matching value, so an empty vals list gives false.
		/// </summary>
		public bool IsExistOneOfClashProps(ClashProp prop, List<string> vals) {
			
			if(this.clash == null)
				return false;
			
			foreach(var val in vals)
				if(IsExistClashProp(prop, val))
					return true;
			
			return false;
		}

		/// <summary>
		/// Tests one property value against the clash. Test compares the clash's own test name. The
		/// other properties scan every item, and the paired ones check both sides (Src0/Src1,
		/// Category0/Category1, Discipline0/Discipline1). String comparisons are exact and
		/// case-sensitive. A null Items list, or a property with no case here, gives false.
		/// </summary>
		public bool IsExistClashProp(ClashProp prop, string val) {
			
			if(this.clash == null)
				return false;

			switch(prop) {
			case ClashProp.Test:
				return this.clash.Test == val;
			case ClashProp.SourceFile:
				if(this.clash.Items != null) {
					for(int i = 0; i < this.clash.Items.Count; i++)  {
						if(this.clash.Items[i].Src0 == val)
							return true;
						if(this.clash.Items[i].Src1 == val)
							return true;
					}
				}
				break;
			case ClashProp.Category:
				if(this.clash.Items != null) {
					for(int i = 0; i < this.clash.Items.Count; i++)  {
						if(this.clash.Items[i].Category0 == val)
							return true;
						if(this.clash.Items[i].Category1 == val)
							return true;
					}
				}
				break;
			case ClashProp.Discipline:
				if(this.clash.Items != null) {
					try {
						// The value is parsed as a DisciplineEnum name or number and then used as
						// a bit mask. Example: "Structure" gives d = 2, and an item with
						// Discipline0 = 3 (Architecture and Structure) matches because 3 & 2 = 2.
						// A value that does not parse lands in the catch and gives false. "None"
						// gives d = 0, which no item can match.
						var d = (int)Enum.Parse(typeof(DisciplineEnum), val);
						for(int i = 0; i < this.clash.Items.Count; i++)  {
							if((this.clash.Items[i].Discipline0 & d) != 0)
								return true;
							if((this.clash.Items[i].Discipline1 & d) != 0)
								return true;
						}
					} catch {
						break;
					}
				}
				break;
			case ClashProp.Level:
				if(this.clash.Items != null) {
					for(int i = 0; i < this.clash.Items.Count; i++)  {
						if(this.clash.Items[i].Level == val)
							return true;
					}
				}
				break;
			case ClashProp.GridLine1:
				if(this.clash.Items != null) {
					for(int i = 0; i < this.clash.Items.Count; i++)  {
						if(this.clash.Items[i].Grid1 == val)
							return true;
					}
				}
				break;
			case ClashProp.GridLine2:
				if(this.clash.Items != null) {
					for(int i = 0; i < this.clash.Items.Count; i++)  {
						if(this.clash.Items[i].Grid2 == val)
							return true;
					}
				}
				break;
			}

			return false;
		}

		/// <summary>
		/// Collects the distinct non-empty values the clash has for one property. Test yields a
		/// one-element list. Item properties gather both sides of each pair through Acum, which
		/// drops duplicates. The result is null, not empty, when nothing is found, when Items is
		/// null or when there is no clash. Its order follows HashSet enumeration, which is not a
		/// defined order.
		/// </summary>
		public List<string> getClashPropList(ClashProp prop) {
			
			if(this.clash == null)
				return null;

			switch(prop) {
			case ClashProp.Test:
				if(!string.IsNullOrEmpty(this.clash.Test)) {
					var list = new List<string>(1);
					list.Add(this.clash.Test);
					return list;
				}
				break;
			case ClashProp.SourceFile:
				if(this.clash.Items != null) {
					var acum = new Acum();
					for(int i = 0; i < this.clash.Items.Count; i++)  {
						if(!string.IsNullOrEmpty(this.clash.Items[i].Src0))
							acum.add(this.clash.Items[i].Src0);
						if(!string.IsNullOrEmpty(this.clash.Items[i].Src1))
							acum.add(this.clash.Items[i].Src1);
					}
					return acum.result();
				}
				break;
			case ClashProp.Category:
				if(this.clash.Items != null) {
					var acum = new Acum();
					for(int i = 0; i < this.clash.Items.Count; i++)  {
						if(!string.IsNullOrEmpty(this.clash.Items[i].Category0))
							acum.add(this.clash.Items[i].Category0);
						if(!string.IsNullOrEmpty(this.clash.Items[i].Category1))
							acum.add(this.clash.Items[i].Category1);
					}
					return acum.result();
				}
				break;
			case ClashProp.Discipline:
				if(this.clash.Items != null) {
					var acum = new Acum();
					for(int i = 0; i < this.clash.Items.Count; i++)  {
						// Discipline values are bit masks, so Acum.add(int) splits each mask into
						// its enum names; a zero mask adds nothing.
						acum.add(this.clash.Items[i].Discipline0);
						acum.add(this.clash.Items[i].Discipline1);
					}
					return acum.result();
				}
				break;
			case ClashProp.Level:
				if(this.clash.Items != null) {
					var acum = new Acum();
					for(int i = 0; i < this.clash.Items.Count; i++)  {
						if(!string.IsNullOrEmpty(this.clash.Items[i].Level))
							acum.add(this.clash.Items[i].Level);
					}
					return acum.result();
				}
				break;
			case ClashProp.GridLine1:
				if(this.clash.Items != null) {
					var acum = new Acum();
					for(int i = 0; i < this.clash.Items.Count; i++)  {
						if(!string.IsNullOrEmpty(this.clash.Items[i].Grid1))
							acum.add(this.clash.Items[i].Grid1);
					}
					return acum.result();
				}
				break;
			case ClashProp.GridLine2:
				if(this.clash.Items != null) {
					var acum = new Acum();
					for(int i = 0; i < this.clash.Items.Count; i++)  {
						if(!string.IsNullOrEmpty(this.clash.Items[i].Grid2))
							acum.add(this.clash.Items[i].Grid2);
					}
					return acum.result();
				}
				break;
			}

			return null;
		}

		/// <summary>
		/// Gathers distinct strings for getClashPropList.
		/// </summary>
		private class Acum {
			private HashSet<string> set = new HashSet<string>();
			
			public Acum() {
			}

			/// <summary>
			/// Turns a discipline bit mask into the names of its set bits. Example: d = 5 adds
			/// "Architecture" and "Mechanical". Bits above Pipes (16) are ignored.
			/// </summary>
			public void add(int d) {
				if((d&((int)DisciplineEnum.Architecture)) != 0)
					add(DisciplineEnum.Architecture.ToString());
				if((d&((int)DisciplineEnum.Structure)) != 0)
					add(DisciplineEnum.Structure.ToString());
				if((d&((int)DisciplineEnum.Mechanical)) != 0)
					add(DisciplineEnum.Mechanical.ToString());
				if((d&((int)DisciplineEnum.Electrical)) != 0)
					add(DisciplineEnum.Electrical.ToString());
				if((d&((int)DisciplineEnum.Pipes)) != 0)
					add(DisciplineEnum.Pipes.ToString());
			}

			/// <summary>
			/// Duplicate strings are ignored, so each value appears only once in the result.
			/// </summary>
			public void add(string item) {
				if(!set.Contains(item))
					set.Add(item);
			}

			/// <summary>
			/// Copies the collected values into a list sized to the set, or returns null when
			/// nothing was added; getClashPropList passes that null straight to its caller.
			/// </summary>
			public List<string> result() {
				int count = set.Count;

				if(count == 0)
					return null;
				
				var list = new List<string>(count);

				foreach(var item in set)
					list.Add(item);
				
				return list;
			}
		}

		#endregion
		#region public Enum

		/// <summary>
		/// diff compares these values as integers and treats a status below Closed, the highest
		/// value, as reopened. They are also cast to and from SMarker.StatusEnum by number.
		/// </summary>
		public enum StatusEnum {
			Open,
			InProgress,
			Solved,
			Closed,
			// clash names (ClashesWindow): new and approved clashes are open, resolved and reviewed ones done
			NEW = Open,
			APPROVED = InProgress,
			RESOLVED = Solved,
			REVIEWED = Closed,
		}

		/// <summary>
		/// With All, any user allowed to view public issues can see the issue (see isAvailable).
		/// Watchers leaves visibility to the author, Assigned and Watchers checks.
		/// </summary>
		public enum VisibilityEnum {
			All,
			Watchers,
		}
		
		/// <summary>
		/// The clash properties that IsExistClashProp and getClashPropList accept. SIZE is the
		/// number of real properties. The names after SIZE are aliases with the same values, so one
		/// switch case handles both spellings.
		/// </summary>
		public enum ClashProp {
			Test,
			SourceFile,
			Category,
			Discipline,
			Level,
			GridLine1,
			GridLine2,
			SIZE,		// count
			Src = SourceFile,
			GridX = GridLine1,
			GridY = GridLine2,
			Num = SIZE
		}

		/// <summary>
		/// Item masks are tested with bitwise AND, so one mask can combine several values, for
		/// example 3 for Architecture and Structure, even though the enum has no Flags attribute.
		/// </summary>
		public enum DisciplineEnum {
			None = 0,
			Architecture = 1,
			Structure = 2,
			Mechanical = 4,
			Electrical = 8,
			Pipes = 16,
		}

		/// <summary>
		/// from and fromWebDefaults return these bits, and diff collects them in disableChanges,
		/// one bit per field group. Header covers identity, view state, unread counters and other
		/// untimestamped data. The upper-case names are aliases of the same bits. DiffComment casts
		/// these to and from SMarker.Field by number, so the bit positions have to match that type.
		/// </summary>
		[Flags]
		public enum Field {
			None		= 0,
			Header		= 1,
			Reporter	= 1 <<  1,
			Lines		= 1 <<  2,
			Title		= 1 <<  3,
			Status		= 1 <<  4,
			Assigned	= 1 <<  5,
			Watchers	= 1 <<  6,
			Visibility	= 1 <<  7,
			Tags		= 1 <<  8,
			Deadline	= 1 <<  9,
			Markups		= 1 << 10,
			STATUS		= Status,
			ASSIGNED	= Assigned,
			nonclosedFilesCount = Status,	// a status change moves an issue in or out of a sheet's count of open issues
		}
		
		/// <summary>
		/// Role bits that combine; for example Author | Assigned = 3.
		/// </summary>
		[Flags]
		public enum PermissionRole {
			Author	 = 1 << 0,
			Assigned = 1 << 1,
			User	 = 1 << 2,
		}

		/// <summary>
		/// diff passes these operations to MarkerAPI.Cache.IsEnable before it sends an edit.
		/// Members up to SIZE are numbered from 0 in order, so inserting one shifts every later
		/// number. The aliases at the end reuse existing numbers and add no new slots.
		/// </summary>
		public enum OP {
			CreateMarker = 0,
			CreateTag,
			CreateComment,
			DeleteMarker,
			EditReporter,
			EditTitle,
			EditStatus,
			EditAssigned,
			EditWatchers,
			EditIAmWathcher,
			EditVisibility,
			EditTags,
			EditDeadline,
			EditMarkup,
			CloseIssue,
			Edit3d,
			Append3d,
			Edit2d,
			Append2d,
			EditVideotracks,
			EditViewpoints,
			ViewPublicIssue,
			ManageProjectRights,
			RevertProjectToOlderRevision,
			ChangeProjectOwner,
			CreateProject,
			DeleteProject,
			InviteNewLicenseMember,
			ChangeGuest,
			ChangeCollaborator,
			ChangeContentCreator,
			ChangeAdministrate,
			ChangeSuperAdministrate,
			ChangeMetadata,
			ControlSyncVimed,
			ArchiveProject,
			
			SIZE,
			// rights the viewer (ui) checks that the server's list has no place for: granted only
			// where the server sends them (their index is past SIZE) or on a local project
			PROJECT_DATA_VIEW,
			PROJECT_VRENDER_SETTINGS_VIEW,
			UPDATE,
			REPORTING,
			EXPORT,
			UPLOAD_TO_CLOUD,
			DOWNLOAD_FROM_CLOUD,
			PUBLIC_EXPORT,
			DOWNLOAD_TO_MARKER,
			CHECKIN,
			// rights the cloud library (amazon) checks before a commit
			SHEETS_REMOVE = Edit2d,
			CADS_REMOVE = Edit3d,
			TRACKS_REMOVE = EditVideotracks,
			VIEWPOINTS_REMOVE = EditViewpoints,
			VIEWER_SCENE_PROP = ControlSyncVimed,
			// names the viewer (ui) and BribeRo use
			CREATE = CreateMarker,
			TAG_CREATE = CreateTag,
			CREATE_COMMENT = CreateComment,
			DELETE_FROM_TOOL = DeleteMarker,
			FIELD__REPORTER = EditReporter,
			CHANGE_REPORTER = EditReporter,
			FIELD__TITLE = EditTitle,
			CHANGE_ISSUE_STATUS = EditStatus,
			FIELD__ASSIGN = EditAssigned,
			CHANGE_ASSIGN = EditAssigned,
			FIELD__WATCHERS = EditWatchers,
			CHANGE_WATCHERS = EditWatchers,
			FIELD__MY_WATCH = EditIAmWathcher,
			CHANGE_WATCHERS_I = EditIAmWathcher,
			FIELD__VISIBILITY = EditVisibility,
			CHANGE_ACCESS = EditVisibility,
			FIELD__TAGS = EditTags,
			TAGS = EditTags,
			FIELD__DEADLINE = EditDeadline,
			CHANGE_DEADLINE = EditDeadline,
			edit = EditMarkup,
			CLOSED = CloseIssue,
			CAD_DELETE = Append3d, // callers add the author check
			Prj4_REMOVE_DOCUMENT = EditVideotracks,
			E_VIEWPOINT = EditViewpoints,
			View = EditViewpoints,
			USERS_SHARE = ManageProjectRights,
			SYN_COMMIT = RevertProjectToOlderRevision,
			USER_INVITE = InviteNewLicenseMember,
			PROJECT_EDIT = ChangeMetadata,
			SHARE_LINK = ManageProjectRights,
			DELETE_TRACK = EditVideotracks,
			SHEDULED_IMPORT = ControlSyncVimed,
			ESHEDULE = ControlSyncVimed,
			PROMT_SYNC = ControlSyncVimed,
		}

		#endregion
		#region public Common

		/// <summary>
		/// from treats 0 as "not sent" when onlyChanges is set.
		/// </summary>
		public int Id { get; private set; }		// Issue id

		public string Author { get; private set; }		// Who first create issue

		/// <summary>
		/// Links this marker to its SMarker; diff copies it, together with the SMarker's guid
		/// string, into every delta it builds.
		/// </summary>
		public Guid GUID { get; private set; }

		public DateTime Created { get; private set; }

		public Marker.CameraTransform Camera { get; private set; }
		
		/// <summary>
		/// from replaces this only when the incoming original link differs, so reading the same
		/// marker again keeps any local Data_original and Data_small streams.
		/// </summary>
		public Marker.Snapshot snapshot { get; private set; }
		
		public List<Marker.Selection> Selections { get; private set; }

		public List<Marker.Plane> Sectioncuts { get; private set; }

		public Marker.Sheet sheet { get; private set; }
		
		public Marker.Clash clash { get; private set; }

		/// <summary>
		/// The camera, plane and sheet converters use version: above 0, incoming coordinates are
		/// converted to the local system when that system is active.
		/// </summary>
		public int Version { get; private set; }

		/// <summary>
		/// Drops the snapshot without changing any timestamp or flag.
		/// </summary>
		protected internal void clearSnapshot() {
			this.snapshot = null;
		}

		#endregion
		#region public Reporter

		/// <summary>
		/// from copies these only when it is called with includeUndears.
		/// </summary>
		public bool Unread { get; protected internal set; }
		public int UnreadComments { get; protected internal set; }

		/// <summary>
		/// Each editable property below works the same way: the setter stores the value and stamps
		/// the matching t_ property with offset-adjusted UTC time only when the value differs, and
		/// diff later compares that stamp with the server's. Reporter, Title, Status, Assigned,
		/// Visibility and Deadline compare by value. Lines and Markups compare list references, so
		/// assigning a new list counts as a change even when its contents are the same.
		/// </summary>
		public string Reporter {
			get { return reporter; }
			set {
				if(!Equals(reporter, value)) {
					reporter = value;
					t_Reporter = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
				}
			}
		}

		/// <summary>
		/// The time of the last local Reporter change, or the server's time once from or diff
		/// copies it in. It stays DateTime.MinValue until one of those happens.
		/// </summary>
		public DateTime t_Reporter { get; private set; }

		public List<Marker.Line> Lines {
			get { return lines; }
			set {
				if(!Equals(lines, value)) {
					lines = value;
					t_Lines = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
				}
			}
		}

		public DateTime t_Lines { get; private set; }

		/// <summary>
		/// The setter is private. updateMarkups goes through it and stamps t_Markups. setMarkups
		/// writes the backing field directly and leaves the stamp alone.
		/// </summary>
		public List<Marker.Markup> Markups {
			get { return markups; }
			private set {
				if(!Equals(markups, value)) {
					markups = value;
					t_Markups = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
				}
			}
		}

		public DateTime t_Markups { get; private set; }

		/// <summary>
		/// The GUID of the MarkupsComment that last supplied Markups through updateMarkups, or the
		/// server's markups_comment_GUID after from. It is Guid.Empty on a new marker.
		/// </summary>
		public Guid MarkupsCommentGUID { get; private set; }


		public string Title {
			get { return title; }
			set {
				if(!Equals(title, value)) {
					title = value;
					t_Title = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
				}
			}
		}

		public DateTime t_Title { get; private set; }

		public StatusEnum Status {
			get { return status; }
			set {
				if(!Equals(status, value)) {
					status = value;
					t_Status = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
				}
			}
		}

		public DateTime t_Status { get; private set; }

		public string Assigned {
			get { return assigned; }
			set {
				if(!Equals(assigned, value)) {
					assigned = value;
					t_Assigned = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
				}
			}
		}

		public DateTime t_Assigned { get; private set; }

		/// <summary>
		/// Compared with isEquals, which ignores order, so assigning the same names in a new order
		/// keeps the old timestamp. A real change also rebuilds watchersSet, which diff uses for
		/// membership tests.
		/// </summary>
		public List<string> Watchers {
			get { return watchers; }
			set {
				if(!isEquals(watchers, value)) {
					watchers = value;
					t_Watchers = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
					
					updateWatchersSet();
				}
			}
		}

		public DateTime t_Watchers { get; private set; }

		/// <summary>
		/// Rebuilds watchersSet from Watchers. When Watchers becomes null, an existing set is
		/// emptied rather than dropped. If no list was ever set, the set stays null, so a marker
		/// without watchers can have either a null or an empty set.
		/// </summary>
		public void updateWatchersSet() {
			if(watchersSet != null)
				watchersSet.Clear();
			
			if(this.Watchers != null) {
				if(watchersSet == null)
					watchersSet = new HashSet<string>();

				foreach(var e in Watchers)
					if(!watchersSet.Contains(e))
						watchersSet.Add(e);
			}
		}

		public VisibilityEnum Visibility {
			get { return visibility; }
			set {
				if(!Equals(visibility, value)) {
					visibility = value;
					t_Visibility = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
				}
			}
		}

		public DateTime t_Visibility { get; private set; }

		/// <summary>
		/// Same rule as Watchers: an order-insensitive comparison, and tagsSet is rebuilt on each
		/// real change.
		/// </summary>
		public List<string> Tags {
			get { return tags; }
			set {
				if(!isEquals(tags, value)) {
					tags = value;
					t_Tags = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
					
					updateTagsSet();
				}
			}
		}

		public DateTime t_Tags { get; private set; }

		/// <summary>
		/// Same rebuild as updateWatchersSet, for tagsSet. diff uses tagsSet to look for
		/// TAG_CLASH_REVERTED and to compare tag lists.
		/// </summary>
		public void updateTagsSet() {
			if(tagsSet != null)
				tagsSet.Clear();
			
			if(this.Tags != null) {
				if(tagsSet == null)
					tagsSet = new HashSet<string>();

				foreach(var e in this.Tags)
					if(!tagsSet.Contains(e))
						tagsSet.Add(e);
			}
		}
		
		/// <summary>
		/// A new marker starts at DateTime.MinValue, which the creating constructor assigns without
		/// a timestamp.
		/// </summary>
		public DateTime Deadline {
			get { return deadline; }
			set {
				if(!Equals(deadline, value)) {
					deadline = value;
					t_Deadline = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
				}
			}
		}

		public DateTime t_Deadline { get; private set; }

		#endregion
		#region public Comments

		/// <summary>
		/// from replaces this list as a whole when comments are included; insertComments,
		/// addComments and removeComments edit it in place. It is null until one of them runs.
		/// </summary>
		public List<Marker.Comment> Comments { get; private set; }

		/// <summary>
		/// from copies these three counters unless onlyPublic is set, and to writes them back
		/// unchanged; they never affect the Field flags.
		/// </summary>
		public DateTime LastChanges { get; private set; }

		public int LastOrderComments { get; private set; }

		public int LastRequestOrderComments { get; protected internal set; }

		public bool IsExecSyncComments { get; protected internal set; }

		#endregion

		#region Fields

		private string reporter;
		private List<Marker.Line> lines;
		private List<Marker.Markup> markups;
		private string title;
		private StatusEnum status;
		private string assigned;
		private List<string> watchers;
		/// <summary>
		/// Lookup sets kept in step with watchers and tags by updateWatchersSet and updateTagsSet.
		/// Code that writes the backing lists directly has to call those methods, as from and diff
		/// do.
		/// </summary>
		public HashSet<string> watchersSet;
		private VisibilityEnum visibility;
		private List<string> tags;
		public HashSet<string> tagsSet;
		private DateTime deadline;

		protected internal List<Action<amazon.lib.ResultInfo, int, Marker>> requestsSyncComments;
		protected internal List<SMarkerOperation> cacheCommentsInExecSyncComments;

		public object data;

		/// <summary>
		/// One MarkerAPI instance shared by every marker. The nested camera, plane, sheet and clash
		/// types reach it through api to convert coordinates.
		/// </summary>
		private static MarkerAPI markerAPI = new MarkerAPI();

		#endregion
		#region Functions

		public bool isPosted { get; protected internal set; }

		/// <summary>
		/// Order-insensitive list comparison used by the Watchers and Tags setters. The same
		/// reference, including both null, counts as equal, and exactly one null does not.
		/// Otherwise the counts must match and every item of l1 must appear in l0. Example: [a,b]
		/// and [b,a] are equal; [a,b] and [a] are not.
		/// </summary>
		private bool isEquals(List<string> l0, List<string> l1) {
			if(object.ReferenceEquals(l0, l1))
				return true;
			
			if(l0 == null || l1 == null)
				return false;
			
			
			if(l0.Count != l1.Count)
				return false;
			
			var h = new HashSet<string>(l0);
			
			foreach(var e in l1)
				if(!h.Contains(e))
					return false;
			
			return true;
		}

		/// <summary>
		/// The checks run in order and the first match wins. A public issue with IsEnableViewPublic
		/// false is not rejected at once: it falls through to the Author, Assigned and Watchers
		/// checks like any other issue.
		/// </summary>
		public bool isAvailable(bool IsEnableViewPublic) {

			// публичное сообщение => его видят все
			if(this.Visibility == VisibilityEnum.All)
				if(IsEnableViewPublic)
					return true;

			// у сообщения нет автора => его может обработать любой User
			if(String.IsNullOrEmpty(this.Author))
				return true;
			
			// Assigned and watcher entries are compared to this e-mail with ordinal String.Equals,
			// so a difference in letter case means no match.
			var userEmail = UserInfo.CurrentUserEMail;

			// User указан в Assigned => он его видит
			if(String.Equals(this.Assigned, userEmail))
				return true;

			// User указан в Watchers => он его видит
			if(this.Watchers != null)
				foreach(var watcher in this.Watchers)
					if(String.Equals(watcher, userEmail))
						return true;

			// сообщение не относится к User => его не видят
			return false;
		}

		/// <summary>
		/// Takes only the assignee from a server SMarker, together with the server's timestamp, and
		/// reports Field.Assigned when the assignee differed; every other field is left alone.
		/// Writing the backing field skips the Assigned setter, so no local timestamp is made.
		/// </summary>
		public Field fromWebDefaults(SMarker s) {
			var fields = Field.None;
			
			if(!String.Equals(this.assigned, s.assigned)) {
				assigned   = s.assigned;
				t_Assigned = s.t_assigned;
				
				fields |= Field.Assigned;
			}
			
			return fields;
		}

		/// <summary>
		/// Replaces or clears the camera; version decides whether the incoming coordinates are
		/// converted to the local system (see CameraTransform).
		/// </summary>
		public void setCamera(int version, SMarker.CameraTransform camera) {
			if(camera != null)
				Camera = new Marker.CameraTransform(version, camera);
			else
				Camera = null;
		}
		
		/// <summary>
		/// Unlike from, this always builds a new Snapshot, taking the streams of the incoming one
		/// and dropping those of the old one.
		/// </summary>
		public void setSnapshot(SMarker.Snapshot snapshot) {
			if(snapshot != null)
				this.snapshot = new Marker.Snapshot(snapshot);
			else
				this.snapshot = null;
		}

		/// <summary>
		/// Returns true when Selections was replaced or cleared, and false only when both the
		/// incoming and the current lists are null. Example: a null argument with two current
		/// selections clears them and returns true. An empty incoming list still replaces the
		/// current one and returns true; from avoids that case by calling this only with non-empty
		/// lists.
		/// </summary>
		public bool setSelections(List<SMarker.Selection> selections) {
			if(selections != null) {
				Selections = new List<Marker.Selection>(selections.Count);
				foreach(var s in selections)
					Selections.Add(new Marker.Selection(s));
				
				return true;
			}
			else if(Selections != null) {
				Selections = null;
				
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Same contract as setSelections, but it writes the backing field directly, so t_Markups
		/// does not change; from sets the stamp from the server afterwards.
		/// </summary>
		public bool setMarkups(List<SMarker.Markup> smarkups) {
			if(smarkups != null) {
				markups = new List<Marker.Markup>(smarkups.Count);
				foreach(var s in smarkups)
					markups.Add(new Marker.Markup(s));
				
				return true;
			}
			else if(markups != null) {
				markups = null;
				
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Records which MarkupsComment the markups belong to, without changing the markups.
		/// </summary>
		protected internal void updateMarkupsCommentGUID(MarkupsComment markupsComment) {
			this.MarkupsCommentGUID = markupsComment.GUID;
		}

		/// <summary>
		/// Goes through the Markups setter, so a different list reference stamps t_Markups, and the
		/// next diff can then send these markups along with this GUID.
		/// </summary>
		protected internal void updateMarkups(MarkupsComment markupsComment) {
			this.Markups = markupsComment.Markups;
			this.MarkupsCommentGUID = markupsComment.GUID;
		}

		/// <summary>
		/// Same contract as setSelections; each plane is converted by version as in Plane(int,
		/// SMarker.Plane).
		/// </summary>
		public bool setSectioncuts(int version, List<SMarker.Plane> sectioncuts) {
			if(sectioncuts != null) {
				Sectioncuts = new List<Marker.Plane>(sectioncuts.Count);
				foreach(var s in sectioncuts)
					Sectioncuts.Add(new Marker.Plane(version, s));
				
				return true;
			}
			else if(Sectioncuts != null) {
				Sectioncuts = null;
				
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Replaces or clears the sheet and converts its 3D position by version.
		/// </summary>
		public void setSheet(int version, SMarker.Sheet sheet) {
			if(sheet != null)
				this.sheet = new Marker.Sheet(version, sheet);
			else
				this.sheet = null;
		}

		/// <summary>
		/// Replaces or clears the clash; its items are rebuilt in local coordinates when the local
		/// system is active.
		/// </summary>
		public void setClash(SMarker.Clash clash, List<SMarker.Selection> selections) {
			if(clash != null)
				this.clash = new Marker.Clash(clash, selections);
			else
				this.clash = null;
		}

		/// <summary>
		/// This getter and the two below each return a new list of transfer objects, or null when
		/// the local list is null; to relies on all three.
		/// </summary>
		public List<SMarker.Markup> getMarkups() {
			if(this.markups != null) {
				var list = new List<SMarker.Markup>(this.markups.Count);
				foreach(var m in this.markups)
					list.Add(m.create());

				return list;
			}

			return null;
		}

		public List<SMarker.Selection> getSelections() {
			if(this.Selections != null) {
				var list = new List<SMarker.Selection>(this.Selections.Count);
				foreach(var s in this.Selections)
					list.Add(s.create());
				
				return list;
			}
			
			return null;
		}

		/// <summary>
		/// createPlane converts each plane back to world coordinates when the local system is
		/// active.
		/// </summary>
		public List<SMarker.Plane> getSectioncuts() {
			if(this.Sectioncuts != null) {
				var list = new List<SMarker.Plane>(this.Sectioncuts.Count);
				foreach(var s in this.Sectioncuts)
					list.Add(s.createPlane());
				
				return list;
			}
			
			return null;
		}

		/// <summary>
		/// Merges an SMarker into this marker and returns Field flags for what changed. With
		/// onlyChanges false every field is copied. With onlyChanges true, a zero id or version, an
		/// empty author or GUID, or a MinValue date or timestamp counts as "not sent" and is
		/// skipped, so a partial SMarker updates only what it carries. A timestamped field is taken
		/// when its value or its timestamp differs, and it is written to the backing field so no
		/// local timestamp is made. onlyPublic leaves Id, Author and the comment-order counters
		/// untouched.
		/// </summary>
		public Field from(SMarker s, bool onlyChanges, bool includeUndears, bool includeComments, bool onlyPublic = false) {
			var fields = Field.None;

			if(!onlyPublic) {
				if(s.id != 0 || !onlyChanges)
					if(Id != s.id) {
						Id             = s.id;
						fields        |= Field.Header;
					}
				
				if(!String.IsNullOrEmpty(s.author) || !onlyChanges)
					if(!String.Equals(Author, s.author)) {
						Author         = s.author;
						fields        |= Field.Header;
					}
			}

			// GUID, Version and Created set Field.Header every time they are copied, even when
			// unchanged, so a full read with onlyChanges false always reports Header.
			if(s.GUID != Guid.Empty || !onlyChanges) {
				GUID               = s.GUID;
				fields            |= Field.Header;
			}

			if(s.version != 0 || !onlyChanges) {
				Version            = s.version;
				fields            |= Field.Header;			
			}
			
			if(s.created != DateTime.MinValue || !onlyChanges) {
				Created            = s.created;
				fields            |= Field.Header;
			}

			// Camera, sheet and clash are rebuilt and set Header whenever they are present. This
			// method never clears them, so a missing value keeps the current one.
			if(s.camera != null) {
				Camera             = new Marker.CameraTransform(s.version, s.camera);
				fields            |= Field.Header;
			}

			// The snapshot is replaced only when there is none yet or the original link differs,
			// which keeps loaded streams on an unchanged snapshot.
			if(s.snapshot != null)
				if(snapshot == null || s.snapshot.links.original != snapshot.Links.Original) {
					snapshot           = new Marker.Snapshot(s.snapshot);
					fields            |= Field.Header;
				}
			
			// Null or empty selection and section-cut lists are skipped, so they never clear the
			// current ones here.
			if(s.selections != null && s.selections.Count > 0)
				if(setSelections(s.selections))
					fields        |= Field.Header;

			if(s.sectioncuts != null && s.sectioncuts.Count > 0)
				if(setSectioncuts(s.version, s.sectioncuts))
					fields        |= Field.Header;

			if(s.sheet != null) {
				sheet              = new Marker.Sheet(s.version, s.sheet);
				fields            |= Field.Header;
			}
			
			if(s.clash != null) {
				clash              = new Marker.Clash(s.clash, s.selections);
				fields            |= Field.Header;
			}

			// The unread counters are copied as they are and set Header whenever includeUndears is
			// on.
			if(includeUndears) {
				Unread             = s.unread;
				UnreadComments     = s.unread_comments;
				
				fields            |= Field.Header;
			}

			// Example with onlyChanges true: a t_reporter of MinValue skips this block. A real
			// timestamp copies reporter and t_Reporter when either differs from the local pair,
			// and sets Field.Reporter.
			if(s.t_reporter != DateTime.MinValue || !onlyChanges)
				if(!String.Equals(reporter, s.reporter) || t_Reporter != s.t_reporter) {
					reporter       = s.reporter;
					t_Reporter     = s.t_reporter;
					
					fields        |= Field.Reporter;
				}
			
			// Lines, markups, watchers and tags are compared only by timestamp, not by content. A
			// different t_lines replaces the list, with null kept as null, and sets Field.Lines.
			if(s.t_lines != DateTime.MinValue || !onlyChanges)
				if(t_Lines != s.t_lines) {
					if(s.lines != null) {
						lines      = new List<Marker.Line>(s.lines.Count);
						foreach(var l in s.lines)
							lines.Add(new Marker.Line(l));
					} else
						lines      = null;
					
					t_Lines        = s.t_lines;
					
					fields        |= Field.Lines;
				}
			
			// setMarkups writes the backing list, and t_Markups is then set to the server's stamp,
			// so no local change is left pending.
			if(s.t_markups != DateTime.MinValue || !onlyChanges)
				if(t_Markups != s.t_markups) {
					setMarkups(s.markups);

					this.MarkupsCommentGUID = s.markups_comment_GUID;

					t_Markups      = s.t_markups;

					fields        |= Field.Markups;
				}

			if(s.t_title != DateTime.MinValue || !onlyChanges)
				if(!String.Equals(title, s.title) || t_Title != s.t_title) {
					title          = s.title;
					t_Title        = s.t_title;
					
					fields        |= Field.Title;
				}

			// Status and visibility are compared by numeric value, so a change in either the value
			// or the timestamp sets the flag.
			if(s.t_status != DateTime.MinValue || !onlyChanges)
				if((int)status != (int)s.status || t_Status != s.t_status) {
					status         = (StatusEnum)s.status;
					t_Status       = s.t_status;
					
					fields        |= Field.Status;
				}

			if(s.t_assigned != DateTime.MinValue || !onlyChanges)
				if(!String.Equals(assigned, s.assigned) || t_Assigned != s.t_assigned) {
					assigned       = s.assigned;
					t_Assigned     = s.t_assigned;
					
					fields        |= Field.Assigned;
				}

			// The watcher list is copied element by element, and updateWatchersSet then brings
			// watchersSet in line for later membership tests in diff.
			if(s.t_watchers != DateTime.MinValue || !onlyChanges)
				if(t_Watchers != s.t_watchers) {
					if(s.watchers != null) {
						watchers   = new List<string>(s.watchers.Count);
						foreach(var w in s.watchers)
							watchers.Add(w);
					}
					else
						watchers   = null;
					
					t_Watchers     = s.t_watchers;
					
					fields        |= Field.Watchers;

					updateWatchersSet();
				}
			
			if(s.t_visibility != DateTime.MinValue || !onlyChanges)
				if((int)visibility != (int)s.visibility || t_Visibility != s.t_visibility) {
					visibility     = (VisibilityEnum)s.visibility;
					t_Visibility   = s.t_visibility;
					
					fields        |= Field.Visibility;
				}

			if(s.t_tags != DateTime.MinValue || !onlyChanges)
				if(t_Tags != s.t_tags) {
					if(s.tags != null) {
						tags = new List<string>(s.tags.Count);
						foreach(var t in s.tags)
							tags.Add(t);
					} else
						tags       = null;
					
					t_Tags         = s.t_tags;
					
					fields        |= Field.Tags;

					updateTagsSet();
				}
			
			if(s.t_deadline != DateTime.MinValue || !onlyChanges)
				if(deadline != s.deadline || t_Deadline != s.t_deadline) {
					deadline       = s.deadline;
					t_Deadline     = s.t_deadline;
					
					fields        |= Field.Deadline;
				}

			// Comments are replaced as a whole, which drops any comment that exists only locally.
			// With includeComments false, or no comments sent, the list is left as it is.
			if(includeComments && s.comments != null) {
				Comments           = new List<Marker.Comment>(s.comments.Count);
				
				foreach(var comment in s.comments)
					Comments.Add(Marker.Comment.create(comment));
			}

			// These counters take zero or MinValue only on a full read, and they do not affect the
			// returned flags.
			if(!onlyPublic) {
				if(s.last_changes != DateTime.MinValue || !onlyChanges)
					LastChanges    = s.last_changes;
				
				if(s.last_order_comments != 0 || !onlyChanges)
					LastOrderComments = s.last_order_comments;

				if(s.last_request_order_comments != 0 || !onlyChanges)
					LastRequestOrderComments = s.last_request_order_comments;
			}

			return fields;
		}

		/// <summary>
		/// Writes every field into s, converting nested objects to transfer form and back to world
		/// coordinates where needed. Camera, snapshot, sheet, clash, lines, watchers, tags and
		/// comments are assigned only when the local value is present, so a null local value leaves
		/// whatever s already held. Selections, section cuts and markups are always assigned, null
		/// included. update_guid and update_markup_guid are called right after GUID and
		/// markups_comment_GUID are set.
		/// </summary>
		public void to(SMarker s, bool includeComments) {
			s.id = this.Id;
			s.author = this.Author;
			s.GUID = this.GUID;
			s.version = this.Version;
			s.update_guid();
			s.created = this.Created;
			
			if(this.Camera != null)
				s.camera = this.Camera.create();
			
			if(this.snapshot != null)
				s.snapshot = this.snapshot.create();
			
			s.selections = this.getSelections();
			
			s.sectioncuts = this.getSectioncuts();
			
			if(this.sheet != null)
				s.sheet = this.sheet.create();
			
			if(this.clash != null)
				s.clash = this.clash.create();
			
			s.unread = this.Unread;
			s.unread_comments = this.UnreadComments;
			
			s.reporter = this.reporter;
			s.t_reporter = this.t_Reporter;
			
			if(this.lines != null) {
				s.lines = new List<SMarker.Line>(this.lines.Count);
				foreach(var l in this.lines)
					s.lines.Add(l.create());
			}
			s.t_lines = this.t_Lines;

			s.markups = this.getMarkups();

			s.t_markups = this.t_Markups;

			s.markups_comment_GUID = this.MarkupsCommentGUID;
			s.update_markup_guid();

			s.title = this.title;
			s.t_title = this.t_Title;
			
			s.status = (SMarker.StatusEnum)this.status;
			s.t_status = this.t_Status;
			
			s.assigned = this.assigned;
			s.t_assigned = this.t_Assigned;
			
			if(this.watchers != null) {
				s.watchers = new List<string>(this.watchers.Count);
				foreach(var w in this.watchers)
					s.watchers.Add(w);
			}
			s.t_watchers = this.t_Watchers;
			
			s.visibility = (SMarker.VisibilityEnum)this.visibility;
			s.t_visibility = this.t_Visibility;
			
			if(this.tags != null) {
				s.tags = new List<string>(this.tags.Count);
				foreach(var t in this.tags)
					s.tags.Add(t);
			}
			s.t_tags = this.t_Tags;
			
			s.deadline = this.deadline;
			s.t_deadline = this.t_Deadline;
			
			if(includeComments && this.Comments != null) {
				s.comments = new List<SMarker.Comment>(this.Comments.Count);
				
				foreach(var comment in this.Comments)
					s.comments.Add(comment.create());
			}

			s.last_changes = LastChanges;
			s.last_order_comments = LastOrderComments;
			s.last_request_order_comments = LastRequestOrderComments;
		}

		#endregion
		#region Filds diff & merge

		/// <summary>
		/// Decides whether a local timestamp wins over the server's. A local time later than now
		/// (_cur) is first pulled back to now, so a future stamp counts as now. It then wins when
		/// strictly newer, or when it equals the server's time and both equal now. Example: local
		/// 10:05, now 10:03, server 10:02: the local stamp becomes 10:03 and wins. With the server
		/// at 10:04 it loses.
		/// </summary>
		private bool GT(DateTime _new, DateTime _prev, DateTime _cur) {
			// Correct time
			if(_new > _cur)
				_new = _cur;
			
			return _new > _prev || (_new == _prev && _new == _cur);
		}

		/// <summary>
		/// Merges local edits with the server copy s, field by field, ready for upload; s is
		/// updated in place. Where GT says the local stamp wins and cache.IsEnable allows the
		/// matching OP, the local value is written into s, recorded as before and after in the diff
		/// comment with its SMarker.Field bit, and copied into the delta d. Where it loses or is
		/// not allowed but the values differ, the server's value and stamp replace the local ones
		/// and the field's bit goes into disableChanges. Returns d, or null when nothing was sent.
		/// </summary>
		public SMarker diff(MarkerAPI.Cache cache, SMarker s, SMarker.Comment diff, ref Marker.Field disableChanges, bool useTagClashReverted = true) {
			
			var d = new SMarker();
			
			d.GUID = s.GUID;
			d.guid = s.guid;
			bool isChanges = false;

			// One "now" is taken for the whole call, so every field is judged against the same
			// time.
			var CurrUserTime = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);

			// reporter
			if(GT(t_Reporter, s.t_reporter, CurrUserTime) && cache.IsEnable(s, OP.EditReporter)) {
				diff.prev_marker.reporter = s.reporter;
				diff.new_marker.reporter = reporter;
				
				
				
				isChanges = true;
				s.reporter = reporter;
				s.t_reporter = t_Reporter;
				
				d.reporter = s.reporter;
				d.t_reporter = s.t_reporter;
				
				diff.differences |= SMarker.Field.Reporter;
			}
			else if(!String.Equals(reporter, s.reporter)) {
				disableChanges |= Marker.Field.Reporter;
				
				this.reporter = s.reporter;
				this.t_Reporter = s.t_reporter;
			}
			
			// lines
			if(GT(t_Lines, s.t_lines, CurrUserTime)) {
				// Unlike the other fields, lines need no OP permission, and a losing local value
				// is not replaced here.
				diff.prev_marker.lines = s.lines;
				
				isChanges = true;
				
				if(lines != null) {
					s.lines = new List<SMarker.Line>(lines.Count);
					foreach(var l in lines)
						s.lines.Add(l.create());
				} else
					s.lines = null;
				
				diff.new_marker.lines = s.lines;
				
				s.t_lines = t_Lines;
				
				d.lines = s.lines;
				d.t_lines = s.t_lines;
				
				diff.differences |= SMarker.Field.Lines;
			}
			
			// markups
			if(GT(t_Markups, s.t_markups, CurrUserTime) && cache.IsEnable(s, OP.EditMarkup)) {
				// Markups need EditMarkup, and they carry their comment GUID so the server copy
				// and the delta name the same MarkupsComment.
				diff.prev_marker.markups = s.markups;

				isChanges = true;
				
				if(this.markups != null) {
					s.markups = new List<SMarker.Markup>(this.markups.Count);
					foreach(var m in this.markups)
						s.markups.Add(m.create());
				} else
					s.markups = null;

				s.markups_comment_GUID = this.MarkupsCommentGUID;
				s.update_markup_guid();
				
				diff.new_marker.markups = s.markups;
				
				s.t_markups = t_Markups;
				
				d.markups = s.markups;
				d.markups_comment_GUID = s.markups_comment_GUID;
				d.markups_comment_guid = s.markups_comment_guid;
				d.t_markups = s.t_markups;
				
				diff.differences |= SMarker.Field.Markups;
			}
			
			// title
			if(GT(t_Title, s.t_title, CurrUserTime) && cache.IsEnable(s, OP.EditTitle)) {
				// Title follows the common pattern: it is sent when it wins, and otherwise a
				// differing local title is replaced by the server's.
				diff.prev_marker.title = s.title;
				diff.new_marker.title = title;
				
				isChanges = true;
				s.title = title;
				s.t_title = t_Title;
				d.title = s.title;
				d.t_title = s.t_title;
				
				diff.differences |= SMarker.Field.Title;
			}
			else if(!String.Equals(title, s.title)) {
				disableChanges |= Marker.Field.Title;
				this.title = s.title;
				this.t_Title = s.t_title;
			}
			
			// status
			bool isStatusChanged = false;
			// Status needs EditStatus, and setting Closed also needs CloseIssue. If either check
			// fails, the block after this one puts back the server's status.
			if(GT(t_Status, s.t_status, CurrUserTime) && cache.IsEnable(s, OP.EditStatus)) {
				if(status != StatusEnum.Closed || cache.IsEnable(s, OP.CloseIssue)) {
					diff.prev_marker.status = s.status;
					diff.new_marker.status = (SMarker.StatusEnum)status;
					
					if(this.clash != null) {
						
						if(useTagClashReverted && cache.IsEnable(s, OP.EditTags)) {
							// A closed clash is being reopened: the local status is below the
							// server's Closed, so TAG_CLASH_REVERTED is added. Example: server
							// Closed (3), local InProgress (1). Setting Tags stamps t_Tags at or
							// after CurrUserTime, which GT caps to CurrUserTime, so the tags
							// section below normally sends the new tag in this same diff.
							if((int)status < (int)s.status && s.status == SMarker.StatusEnum.Closed) {
								if(this.tags != null) {
									// Add tag TAG_CLASH_REVERTED
									if(!this.tagsSet.Contains(TAG_CLASH_REVERTED)) {
										var tags = new List<string>(this.tags);
										tags.Add(TAG_CLASH_REVERTED);
										
										this.Tags = tags;
									}
								} else {
									var tags = new List<string>(1);
									tags.Add(TAG_CLASH_REVERTED);
									this.Tags = tags;
								}
							} else if((int)status > (int)s.status && status == StatusEnum.Closed && this.tagsSet != null && this.tagsSet.Contains(TAG_CLASH_REVERTED)) {
								// Remove tag TAG_CLASH_REVERTED
								var tags = new List<string>();
								// A clash that carries the tag is being closed again, so the list
								// is rebuilt without the tag; the rebuild likewise stamps t_Tags
								// for the tags section below.
								foreach(var tag in this.tags) {
									if(!string.Equals(tag, TAG_CLASH_REVERTED))
										tags.Add(tag);
								}
								
								// Tags becomes null rather than an empty list when the reverted
								// tag was the only one.
								if(tags.Count > 0)
									this.Tags = tags;
								else
									this.Tags = null;
							}
						}
					}
					
					isChanges = true;
					s.status = (SMarker.StatusEnum)status;
					s.t_status = t_Status;
					d.status = s.status;
					d.t_status = s.t_status;
					
					diff.differences |= SMarker.Field.Status;
					
					isStatusChanged = true;
				}
			}
			// Reached when the status was not sent, whether it lost on time or lacked permission;
			// any difference is put back to the server's value.
			if(!isStatusChanged && (int)status != (int)s.status) {
				disableChanges |= Marker.Field.Status;
				status = (StatusEnum)s.status;
				this.t_Status = s.t_status;
			}
			
			// watchers
			bool isCheckWatchers = true;
			// Watchers are sent when the local stamp wins and either EditWatchers allows any
			// change, or EditIAmWathcher allows the change as one the current user makes to their
			// own entry.
			if(GT(t_Watchers, s.t_watchers, CurrUserTime)) {
				bool isEnable = false;
				if(cache.IsEnable(s, OP.EditWatchers)) {
					isEnable = true;
				} else if(cache.IsEnable(s, OP.EditIAmWathcher)) {
					
					// When one side is null, the other side must be empty or hold only the current
					// user. Example: local [me] with a null server list is allowed; local [me, a]
					// is not. When both are null nothing is sent.
					if(watchers == null || s.watchers == null) {
						
						if(watchers != null) {
							if(watchers.Count == 0)
								isEnable = true;
							else if(watchers.Count == 1)
								isEnable = watchers[0] == UserInfo.CurrentUserEMail;
							
						} else if(s.watchers != null) {
							if(s.watchers.Count == 0)
								isEnable = true;
							else if(s.watchers.Count == 1)
								isEnable = s.watchers[0] == UserInfo.CurrentUserEMail;
						}
						
					} else if(Math.Abs(watchers.Count - s.watchers.Count) == 1) {
						// This branch is an addition: every server watcher must still be present
						// locally, and the one added must be the current user (local, not on the server).
						if(watchers.Count > s.watchers.Count) {
							// Example: server [a,b] and local [a,b,me]: the counts differ by one,
							// me is on the local list only, and a and b are both local, so the
							// change is allowed.
							if(watchersSet.Contains(UserInfo.CurrentUserEMail) && s.watchers.IndexOf(UserInfo.CurrentUserEMail) < 0) {
								isEnable = true;
								foreach(var w in s.watchers)
									if(!watchersSet.Contains(w)) {
										isEnable = false;
										break;
									}
							}
						} else {
							// Removal is the mirror case: the current user is on the server list
							// but not the local one, and every local watcher is still on the
							// server. Example: server [a,me] with local [a] is allowed; server
							// [a,me] with local [b] is not.
							if(s.watchers.IndexOf(UserInfo.CurrentUserEMail) >= 0 && watchers.IndexOf(UserInfo.CurrentUserEMail) < 0) {
								isEnable = true;
								foreach(var w in watchers)
									if(s.watchers.IndexOf(w) < 0) {
										isEnable = false;
										break;
									}
							}
						}
					}
				}
				
				if(isEnable) {
					diff.prev_marker.watchers = s.watchers;
					diff.new_marker.watchers = watchers;
					isChanges = true;
					
					if(watchers != null) {
						s.watchers = new List<string>(watchers.Count);
						foreach(var w in watchers)
							s.watchers.Add(w);
					} else
						s.watchers = null;
					
					s.t_watchers = t_Watchers;
					
					d.watchers = s.watchers;
					d.t_watchers = s.t_watchers;
					
					diff.differences |= SMarker.Field.WatcherS;
					
					isCheckWatchers = false;
				}
			}
			// When nothing was sent, the lists are compared as sets, with null and empty counting
			// as equal. On any difference the local list, its stamp and watchersSet are replaced
			// by the server's. Example: local null and server [] are equal; local [a] and server
			// [b] are not.
			if(isCheckWatchers) {
				bool isEq = true;
				if(watchers != null && s.watchers != null) {
					if(watchers.Count == s.watchers.Count) {
						foreach(var w in s.watchers)
							if(!watchersSet.Contains(w)) {
								isEq = false;
								break;
							}
					} else
						isEq = false;
				} else if(watchers != null && watchers.Count > 0)
					isEq = false;
				else if(s.watchers != null && s.watchers.Count > 0)
					isEq = false;

				if(!isEq) {
					if(s.watchers != null) {
						watchers = new List<string>(s.watchers.Count);
						foreach(var w in s.watchers)
							watchers.Add(w);
					} else
						watchers = null;
					
					this.t_Watchers = s.t_watchers;
					
					updateWatchersSet();
					
					disableChanges |= Marker.Field.Watchers;
				}
			}

			// visibility
			if(GT(t_Visibility, s.t_visibility, CurrUserTime) && cache.IsEnable(s, OP.EditVisibility)) {
				// Visibility needs EditVisibility and is compared by numeric value when deciding
				// whether to put back the server's setting.
				diff.prev_marker.visibility = s.visibility;
				diff.new_marker.visibility = (SMarker.VisibilityEnum)visibility;
				
				isChanges = true;
				s.visibility = (SMarker.VisibilityEnum)visibility;
				s.t_visibility = t_Visibility;
				
				d.visibility = s.visibility;
				d.t_visibility = s.t_visibility;
				
				diff.differences |= SMarker.Field.Visibility;
			}
			else if((int)visibility != (int)s.visibility) {
				disableChanges |= Marker.Field.Visibility;
				this.visibility = (VisibilityEnum)s.visibility;
				this.t_Visibility = s.t_visibility;
			}
			
			// tags
			if(GT(t_Tags, s.t_tags, CurrUserTime) && cache.IsEnable(s, OP.EditTags)) {
				// Tags need EditTags. The list sent here may include a TAG_CLASH_REVERTED change
				// made by the status step above.
				diff.prev_marker.tags = s.tags;
				diff.new_marker.tags = tags;
				
				isChanges = true;
				if(tags != null) {
					s.tags = new List<string>(tags.Count);
					foreach(var t in tags)
						s.tags.Add(t);
				} else
					s.tags = null;
				
				s.t_tags = t_Tags;
				
				d.tags = s.tags;
				d.t_tags = s.t_tags;
				
				diff.differences |= SMarker.Field.Tags;
			}
			else {
				// Same set comparison as for watchers. A differing server list replaces the local
				// one, and tagsSet is rebuilt to match.
				bool isEq = true;
				if(tags != null && s.tags != null) {
					if(tags.Count == s.tags.Count) {
						foreach(var t in s.tags)
							if(!tagsSet.Contains(t)) {
								isEq = false;
								break;
							}
					} else
						isEq = false;
				} else if(tags != null && tags.Count > 0)
					isEq = false;
				else if(s.tags != null && s.tags.Count > 0)
					isEq = false;
				
				if(!isEq) {
					if(s.tags != null) {
						tags = new List<string>(s.tags.Count);
						foreach(var t in s.tags)
							tags.Add(t);
					} else
						tags = null;
					
					this.t_Tags = s.t_tags;
					
					updateTagsSet();
					
					disableChanges |= Marker.Field.Tags;
				}
			}
			
			// deadline
			if(GT(t_Deadline, s.t_deadline, CurrUserTime) && cache.IsEnable(s, OP.EditDeadline)) {
				// Deadline needs EditDeadline; a different DateTime value counts as a difference
				// when the local deadline is put back.
				diff.prev_marker.deadline = s.deadline;
				diff.new_marker.deadline = deadline;
				
				isChanges = true;
				s.deadline = deadline;
				s.t_deadline = t_Deadline;
				d.deadline = s.deadline;
				d.t_deadline = s.t_deadline;
				
				diff.differences |= SMarker.Field.Deadline;
			} else if(deadline != s.deadline) {
				disableChanges |= Marker.Field.Deadline;
				this.deadline = s.deadline;
				this.t_Deadline = s.t_deadline;
			}

			// assigned
			if(GT(t_Assigned, s.t_assigned, CurrUserTime) && cache.IsEnable(s, OP.EditAssigned)) {
				// Assigned is handled last and needs EditAssigned; the string comparison below is
				// by value.
				diff.prev_marker.assigned = s.assigned;
				diff.new_marker.assigned = assigned;
				
				isChanges = true;
				s.assigned = assigned;
				s.t_assigned = t_Assigned;
				d.assigned = s.assigned;
				d.t_assigned = s.t_assigned;
				
				diff.differences |= SMarker.Field.Assigned;
			}
			else if(assigned != s.assigned) {
				disableChanges |= Marker.Field.Assigned;
				this.assigned = s.assigned;
				this.t_Assigned = s.t_assigned;
			}
			
			
			// A null result means nothing needs sending, even if local fields were put back
			// through disableChanges.
			return isChanges ? d : null;
		}

		#endregion
		#region Comments

		/// <summary>
		/// Moves the comment at indx to its place by Id: it is inserted before the first comment
		/// with a larger Id or with Id 0, or appended when there is none. So comments with Id 0
		/// stay after all numbered ones.
		/// </summary>
		private void reorderComment(int indx) {
			var comment = Comments[indx];
			
			Comments.RemoveAt(indx);
			
			for(int i = 0; i < Comments.Count; ++i) {
				
				var cur = Comments[i];
				
				if(comment.Id < cur.Id || cur.Id == 0) {
					Comments.Insert(i, comment);
					
					return;
				}
			}
			
			Comments.Add(comment);
		}

		/// <summary>
		/// Checks one comment against a single neighbour and moves it when it is out of place.
		/// Comments with Id 0 or less are never moved. At index 0 only the next comment is checked;
		/// anywhere else only the previous one is, and a previous Id of 0 also counts as out of
		/// order.
		/// </summary>
		private void checkOrderComment(int indx) {
			
			var curr = Comments[indx];
			
			if(curr.Id <= 0)
				return;
			
			if(indx > 0) {
				var prev = Comments[indx - 1];
				
				if(prev.Id == 0 || prev.Id > curr.Id) {
					reorderComment(indx);
					return;
				}
			} else if(indx < Comments.Count - 1) {
				var next = Comments[indx + 1];
				
				if(next.Id != 0 && next.Id < curr.Id) {
					reorderComment(indx);
					return;
				}
			}
			
		}

		/// <summary>
		/// Merges server comments by GUID. Unknown ones are created and appended, known ones are
		/// updated in place, and both kinds are returned. After each comment, checkOrderComment
		/// restores Id order. Example: with Ids [3,5,0], a new Id 4 is appended at index 3; its
		/// previous neighbour has Id 0, so it moves before 5, giving [3,4,5,0].
		/// </summary>
		public List<Marker.Comment> insertComments(List<SMarker.Comment> scomments) {
			
			var added = new List<Marker.Comment>();

			if(Comments == null)
				Comments = new List<Comment>();
			
			foreach(var s in scomments) {
				Comment found = null;
				// After the search, indx is the index of the found comment, or Comments.Count,
				// which is exactly where a new comment is appended, so checkOrderComment gets the
				// right position in both cases.
				int indx = 0;
				for(; indx < Comments.Count; ++indx) {
					var comment = Comments[indx];
					if(comment.GUID == s.GUID) {
						found = comment;
						break;
					}
				}
				
				if(found == null) {
					var comment = Comment.create(s);
					
					Comments.Add(comment);
					
					added.Add(comment);
				} else {
					found.from(s);
					
					added.Add(found);
				}
				
				checkOrderComment(indx);
			}
			
			return added;
		}

	   /// <summary>
	   /// Appends comments whose GUID is not yet present, marks them unposted and returns how many
	   /// were added. Known GUIDs are ignored, not updated. Unlike insertComments, this does no
	   /// reordering, so new comments stay at the end.
	   /// </summary>
	   public int addComments(List<Marker.Comment> comments) {
			int added = 0;
			
			if(Comments == null)
				Comments = new List<Comment>();

			foreach(var comment in comments) {
				Comment found = null;
				
				foreach(var comm in Comments)
					if(comm.GUID == comment.GUID) {
						found = comm;
						break;
					}
				
				if(found == null) {
					comment.isPosted = false;
					
					Comments.Add(comment);

					added++;
				}

			}
			
			return added;
		}

		/// <summary>
		/// Removes each comment whose GUID matches and skips unmatched ones; Comments is expected
		/// to be non-null here.
		/// </summary>
		protected internal void removeComments(List<SMarker.Comment> comments) {
			foreach(var s in comments) {
				Marker.Comment found = null;
				
				foreach(var comm in Comments)
					if(comm.GUID == s.GUID) {
						found = comm;
						break;
					}
				
				if(found != null)
					Comments.Remove(found);
			}
		}

		/// <summary>
		/// Linear search by GUID; returns null when there are no comments or none matches.
		/// </summary>
		public Marker.Comment getComment(Guid GUID) {
		
			if(Comments == null)
				return null;
			
			foreach(var comm in Comments)
				if(comm.GUID == GUID)
					return comm;
			
			return null;
		}

		#endregion
		#region Copy

		/// <summary>
		/// A new SMarker filled by to.
		/// </summary>
		public SMarker create(bool includeComments) {
			var d = new SMarker();
			to(d, includeComments);
			return d;
		}

		#endregion
		#region public static MarkerApi

		public static MarkerAPI api {
			get { return markerAPI; }
		}

		#endregion

		#region Inner classes

		/// <summary>
		/// Value-type copies of the transfer vectors; the create methods build new SMarker vectors
		/// from them.
		/// </summary>
		public struct Vector2 {
			
			public float x;
			public float y;
			
			
			public Vector2(SMarker.Vector2 s) {
				x = s.x;
				y = s.y;
			}

			public SMarker.Vector2 createVector2() {
				var s = new SMarker.Vector2();
				s.x = x;
				s.y = y;
				return s;
			}
		}
		
		public struct Vector3 {
			public float x;
			public float y;
			public float z;
			
			public Vector3(SMarker.Vector3 s) {
				x = s.x;
				y = s.y;
				z = s.z;
			}
			
			public SMarker.Vector3 createVector3() {
				var s = new SMarker.Vector3();
				s.x = x;
				s.y = y;
				s.z = z;
				return s;
			}
		}

		/// <summary>
		/// A section plane given by its normal and distance.
		/// </summary>
		public struct Plane {
			public Vector3 normal;
			public float dist;

			public Plane(Vector3 normal, float dist) {
				this.normal = normal;
				this.dist = dist;
			}

			/// <summary>
			/// An incoming plane is converted to local coordinates only when version is above 0 and
			/// the local system is active; version 0 values are stored as given.
			/// </summary>
			public Plane(int version, SMarker.Plane p) {
				if(version > 0 && MarkerAPI.IsLocalCoordSystem)
					p = api.PlaneToLocal(p);
				
				normal = new Vector3(p.normal);
				dist = p.dist;
			}

			/// <summary>
			/// Converts back to world coordinates whenever the local system is active, whatever
			/// version the plane was read with.
			/// </summary>
			public SMarker.Plane createPlane() {
				SMarker.Plane p = new SMarker.Plane();
				p.normal = normal.createVector3();
				p.dist = dist;
				
				if(MarkerAPI.IsLocalCoordSystem)
					p = Marker.api.PlaneToWorld(p);

				return p;
			}
		}

		public class CameraTransform {
			public enum CameraType { Perspective, Orthogonal }
			public CameraType Type { get; private set; }
			public Vector3 Position { get; private set; }
			public Vector3 Forward { get; private set; }
			public Vector3 Up { get; private set; }
			public float Fov { get; private set; }
			public float ViewToWorldScale { get; private set; }

			/// <summary>
			/// Leaves Type at Perspective, the enum's zero value, and ViewToWorldScale at 0.
			/// </summary>
			public CameraTransform(Vector3 position, Vector3 forward, Vector3 up, float fov) {
				Position = position;
				Forward = forward;
				Up = up;
				Fov = fov;
			}
			
			public CameraTransform(CameraType type, Vector3 position, Vector3 forward, Vector3 up, float fov, float viewToWorldScale) {
				Type = type;
				Position = position;
				Forward = forward;
				Up = up;
				Fov = fov;
				ViewToWorldScale = viewToWorldScale;
			}
			
			/// <summary>
			/// Same version rule as Plane. Position goes through the point conversion, and Forward
			/// and Up go through the vector conversion.
			/// </summary>
			public CameraTransform(int version, SMarker.CameraTransform s) {
				Type = (CameraType)s.type;
				Position = new Vector3(s.position);
				Forward = new Vector3(s.forward);
				Up = new Vector3(s.up);
				Fov = s.fov;
				ViewToWorldScale = s.viewToWorldScale;

				if(version > 0 && MarkerAPI.IsLocalCoordSystem) {
					Position = api.PointToLocal(Position);
					Forward = api.VectorToLocal(Forward);
					Up = api.VectorToLocal(Up);
				}
			}
			
			/// <summary>
			/// The same point and vector conversions are reversed here whenever the local system is
			/// active.
			/// </summary>
			public SMarker.CameraTransform create() {
				var s = new SMarker.CameraTransform();
				s.type = (SMarker.CameraTransform.CameraType)Type;
				s.position = Position.createVector3();
				s.forward = Forward.createVector3();
				s.up = Up.createVector3();
				s.fov = Fov;
				s.viewToWorldScale = ViewToWorldScale;


				if(MarkerAPI.IsLocalCoordSystem) {
					s.position = api.PointToWorld(s.position);
					s.forward = api.VectorToWorld(s.forward);
					s.up = api.VectorToWorld(s.up);
				}

				return s;
			}
		}

		/// <summary>
		/// A drawn line with an integer color. from and diff compare whole line lists only by
		/// timestamp.
		/// </summary>
		public class Line {
			public Line(int color, Vector3 start, Vector3 end) {
				this.Color = color;
				this.Start = start;
				this.End = end;
			}
			
			public Line(SMarker.Line s) {
				this.Color = s.color;
				this.Start = new Vector3(s.start);
				this.End = new Vector3(s.end);
			}
			
			public int Color { get; private set; }
			public Vector3 Start { get; private set; }
			public Vector3 End { get; private set; }
			
			public SMarker.Line create() {
				var s = new SMarker.Line();
				s.color = Color;
				s.start = Start.createVector3();
				s.end = End.createVector3();
				
				return s;
			}
		}

		/// <summary>
		/// Base for the comment kinds. create(SMarker.Comment) picks the subclass from the transfer
		/// type, and each subclass overrides create() to write its own transfer form; the base
		/// create() returns null.
		/// </summary>
		public class Comment {
			
			public Comment() {
			}
			
			public string Author { get; private set; }
			
			public Guid GUID { get; protected set; }
			
			public DateTime Created { get; protected set; }
			
			public string Reporter { get; protected set; }

			public int Id { get; protected set; }

			public bool isPosted { get; protected internal set; }

			protected internal void SetCreated(DateTime created) {
				Created = created;
			}

			/// <summary>
			/// Factory keyed on CommentType. Text, attachment and markups comments are built from
			/// their own data and then given the shared fields here. A differences comment fills
			/// everything through from and returns early. Any other type throws.
			/// </summary>
			public static Comment create(SMarker.Comment s) {
				Comment comment;
				
				if(s.type == SMarker.Comment.CommentType.Text)
					comment = new TextComment(s.text);
				else if(s.type == SMarker.Comment.CommentType.Attachment)
					comment = new AttachmentComment(s.links.original, s.links.small, s.mime_type, s.size, s.filename);
				else if(s.type == SMarker.Comment.CommentType.Markups)
					comment = new MarkupsComment(s.markups, s.links.original, s.links.small, s.mime_type, s.size, s.filename);
				else if(s.type == SMarker.Comment.CommentType.Differences) {
					comment = new DiffComment();
					comment.from(s);
					
					return comment;
				} else
					throw new Exception("Unknown CommentType");
				
				comment.Reporter = s.reporter;
				comment.GUID = s.GUID;
				comment.Created = s.created;
				comment.Author = s.author;
				comment.Id = s.id;
				
				return comment;
			}

			public virtual SMarker.Comment create() {
				return null;
			}
			
			/// <summary>
			/// Copies the fields every comment kind shares; subclasses call this first and then add
			/// their own.
			/// </summary>
			public virtual void from(SMarker.Comment s) {
				this.Reporter = s.reporter;
				this.GUID = s.GUID;
				this.Created = s.created;
				this.Author = s.author;
				this.Id = s.id;
			}
		}

		public class BaseAttachmentComment : Comment {

			/// <summary>
			/// Mime entries line up with MimeEnum by position; for example MimeEnum.Png = 2 picks
			/// "image/png".
			/// </summary>
			public static string[] Mime = new string[] {"application/octet-stream", "image/jpeg", "image/png", "application/pdf"};

			public enum MimeEnum { Other, Jpeg, Png, Pdf}

			public List<Marker.Markup> Markups { get; private set; }

			public string MimeType { get; private set; }
			public struct LinksStruct {
				public string Original;
				public string Small;
			}
			public LinksStruct Links { get; private set; }
			public long Size { get; private set; }
			public string Filename { get; private set; }
			public object data;

			public System.IO.Stream Data_original { get; set; }
			public System.IO.Stream Data_small { get; set; }

			/// <summary>
			/// For a new upload: the comment gets a fresh GUID and creation time, the streams to
			/// send, and no links. An empty filename is stored as "empty".
			/// </summary>
			protected BaseAttachmentComment(string reporter, List<Marker.Markup> markups, string mime_type, long size, string filename, System.IO.Stream data_original, System.IO.Stream data_small) {
				this.Markups = markups;
				this.GUID = Guid.NewGuid();
				this.Created = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
				this.Reporter = reporter;
				this.MimeType = mime_type;
				this.Size = size;
				this.Filename = filename;
				if(String.IsNullOrEmpty(filename))
					this.Filename = "empty";
				this.Data_original = data_original;
				this.Data_small = data_small;
			}
			/// <summary>
			/// For an attachment already known by its links: no streams. GUID, Created and the
			/// other shared fields are left to the caller, as Comment.create does.
			/// </summary>
			protected BaseAttachmentComment(List<Marker.Markup> markups, string original, string small, string mime_type, long size, string filename) {
				this.Markups = markups;
				this.Links = new LinksStruct() { Original = original, Small = small };
				this.MimeType = mime_type;
				this.Size = size;
				this.Filename = filename;
			}

			/// <summary>
			/// Same, converting transfer markups; a null list leaves Markups null.
			/// </summary>
			protected BaseAttachmentComment(List<SMarker.Markup> markups, string original, string small, string mime_type, long size, string filename) {
				if(markups != null) {
					this.Markups = new List<Markup>(markups.Count);
					foreach(var m in markups)
						this.Markups.Add(new Marker.Markup(m));
				}

				this.Links = new LinksStruct() { Original = original, Small = small };
				this.MimeType = mime_type;
				this.Size = size;
				this.Filename = filename;
			}

			public override SMarker.Comment create() {
				var comment = new SMarker.Comment();
				comment.reporter = this.Reporter;
				comment.GUID = this.GUID;
				comment.created = this.Created;
				comment.author = this.Author;
				comment.id = this.Id;
				comment.mime_type = this.MimeType;
				comment.links = new SMarker.Comment.LinksStruct() { original = this.Links.Original, small = this.Links.Small };
				comment.size = this.Size;
				comment.filename = this.Filename;
				comment.data_original = this.Data_original;
				comment.data_small = this.Data_small;

				// Markups are written only when there is at least one, so an empty list is not
				// carried over.
				if(Markups != null && Markups.Count > 0) {
					comment.markups = new List<SMarker.Markup>(Markups.Count);
					foreach(var m in Markups)
						comment.markups.Add(m.create());
				}

				comment.update_guid();

				return comment;
			}

			/// <summary>
			/// A null incoming markups list keeps the current Markups.
			/// </summary>
			public override void from(SMarker.Comment s) {
				base.from(s);
				
				this.Links = new LinksStruct() { Original = s.links.original, Small = s.links.small };
				this.MimeType = s.mime_type;
				this.Size = s.size;
				this.Filename = s.filename;

				if(s.markups != null) {
					this.Markups = new List<Markup>(s.markups.Count);
					foreach(var m in s.markups)
						this.Markups.Add(new Marker.Markup(m));
				}
			}
		}

		public class AttachmentComment : BaseAttachmentComment {


			public AttachmentComment(string reporter, string mime_type, long size, string filename, System.IO.Stream data_original, System.IO.Stream data_small)
				: base(reporter, null, mime_type, size, filename, data_original, data_small) {
			}
			public AttachmentComment(string original, string small, string mime_type, long size, string filename)
				: base((List<Marker.Markup>)null, original, small, mime_type, size, filename) {
			}

			/// <summary>
			/// Only the type differs from what the base class writes.
			/// </summary>
			public override SMarker.Comment create() {
				var s = base.create();
				s.type = SMarker.Comment.CommentType.Attachment;
				return s;
			}

		}

		public class MarkupsComment : BaseAttachmentComment {


			public MarkupsComment(string reporter, List<Marker.Markup> markups,string mime_type, long size, string filename, System.IO.Stream data_original, System.IO.Stream data_small)
				: base(reporter, markups, mime_type, size, filename, data_original, data_small) {
			}

			public MarkupsComment(List<Marker.Markup> markups,string original, string small, string mime_type, long size, string filename)
				: base(markups, original, small, mime_type, size, filename) {
			}

			public MarkupsComment(List<SMarker.Markup> markups, string original, string small, string mime_type, long size, string filename)
				: base(markups, original, small, mime_type, size, filename) {
			}

			/// <summary>
			/// Same shared copy as AttachmentComment, marked as a markups comment.
			/// </summary>
			public override SMarker.Comment create() {

				var s = base.create();
				s.type = SMarker.Comment.CommentType.Markups;
				return s;
			}

		}
		
		public class TextComment : Comment {
			public string Text { get; private set; }
			
			/// <summary>
			/// For a new local text comment with a fresh GUID and creation time.
			/// </summary>
			public TextComment(string reporter, string text) {
				
				this.GUID = Guid.NewGuid();
				this.Created = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
				this.Reporter = reporter;
				this.Text = text;

			}

			/// <summary>
			/// Used by Comment.create, which sets the shared fields afterwards.
			/// </summary>
			public TextComment(string text) {

				this.Text = text;

			}

			public override SMarker.Comment create() {
				
				var comment = new SMarker.Comment();
				comment.type = SMarker.Comment.CommentType.Text;
				comment.reporter = this.Reporter;
				comment.GUID = this.GUID;
				comment.id = this.Id;
				comment.created = this.Created;
				comment.author = this.Author;
				comment.text = this.Text;

				comment.update_guid();
				
				return comment;
			}

			public override void from(SMarker.Comment s) {
				base.from(s);
				this.Text = s.text;
			}
		}

		/// <summary>
		/// Records what a diff changed: Fields names the groups, and Prev and New are partial
		/// markers holding only the fields a diff can carry (see Marker(SMarker.Diff)).
		/// </summary>
		public class DiffComment : Comment {
			
			/// <summary>
			/// Comment.create builds it and fills it through from.
			/// </summary>
			protected internal DiffComment() {
				
			}
			
			
			public Marker.Field Fields { get; private set; }
			
			public Marker Prev { get; private set; }
			
			public Marker New { get; private set; }
			
			public override SMarker.Comment create() {
				var comment = new SMarker.Comment();
				comment.type = SMarker.Comment.CommentType.Differences;
				comment.reporter = this.Reporter;
				comment.GUID = this.GUID;
				comment.id = this.Id;
				comment.created = this.Created;
				comment.author = this.Author;
				// Fields and SMarker.Field are converted by number in both directions.
				comment.differences = (SMarker.Field)this.Fields;
				comment.prev_marker = SMarker.Diff.create(this.Prev);
				comment.new_marker = SMarker.Diff.create(this.New);

				comment.update_guid();
				
				return comment;
			}
			
			/// <summary>
			/// Each side of the diff is rebuilt as a partial Marker with no timestamps.
			/// </summary>
			public override void from(SMarker.Comment s) {
				base.from(s);
				
				this.Fields = (Marker.Field)s.differences;
				this.Prev = new Marker(s.prev_marker);
				this.New = new Marker(s.new_marker);
			}
		}

		/// <summary>
		/// Image attached to the marker, held as server links, as data streams, or both. Links is
		/// publicly settable, and from compares Links.Original to decide whether to replace the
		/// snapshot.
		/// </summary>
		public class Snapshot {
			

			public struct LinksStruct {
				public string Original;
				public string Small;
			}
			public LinksStruct Links { get; set; }
			public string Filename { get; private set; }
			public object data;

			public System.IO.Stream Data_original { get; set; }
			public System.IO.Stream Data_small { get; set; }


			/// <summary>
			/// For a local image: streams are given and there are no links; an empty filename is
			/// stored as "empty".
			/// </summary>
			public Snapshot(string filename, System.IO.Stream data_original, System.IO.Stream data_small) {
				this.Filename = filename;
				if(String.IsNullOrEmpty(filename))
					this.Filename = "empty";
				this.Data_original = data_original;
				this.Data_small = data_small;
			}

			public Snapshot(SMarker.Snapshot s) {
				this.Links = new LinksStruct() { Original = s.links.original, Small = s.links.small };
				this.Filename = s.filename;
				this.Data_original = s.data_original;
				this.Data_small = s.data_small;
			}

			public SMarker.Snapshot create() {
				var s = new SMarker.Snapshot();
				s.links = new SMarker.Snapshot.LinksStruct() { original = this.Links.Original, small = this.Links.Small };
				s.filename = this.Filename;
				s.data_original = this.Data_original;
				s.data_small = this.Data_small;
				return s;
			}
		}

		public class Selection {
			public Selection(string AuthoringToolId) {
				this.AuthoringToolId = AuthoringToolId;
			}
			
			public Selection(SMarker.Selection s) {
				this.AuthoringToolId = s.authoring_tool_id;
			}
			
			public string AuthoringToolId { get; private set; }

			public SMarker.Selection create() {
				var s = new SMarker.Selection();
				s.authoring_tool_id = AuthoringToolId;
				return s;
			}
		}

		/// <summary>
		/// 2D sheet view state with an optional 3D position; only Position3d takes part in the
		/// coordinate conversion.
		/// </summary>
		public class Sheet {
			
			public Sheet(string name, string number, int id, string guid, Vector2 viewCenter, float viewScale, Vector2 viewMarker, string portId, Vector3 position3d, bool is3d, float aspect, string UUID) {
				Name = name;
				Number = number;
				Id = id;
				Guid = guid;
				ViewCenter = viewCenter;
				ViewScale = viewScale;
				ViewMarker = viewMarker;
				PortId = portId;
				Position3d = position3d;
				Is3d = is3d;
				Aspect = aspect;
				this.UUID = UUID;
			}
			
			public Sheet(int version, SMarker.Sheet s) {
				Name = s.name;
				Number = s.number;
				Id = s.id;
				Guid = s.guid;
				ViewCenter = new Vector2(s.viewCenter);
				ViewScale = s.viewScale;
				ViewMarker = new Vector2(s.viewMarker);
				PortId = s.portId;
				Position3d = new Vector3(s.position3d);
				Is3d = s.is3d;
				Aspect = s.aspect;
				UUID = s.uuid;

				// Same version rule as Plane: only data read with version above 0 is converted to
				// local coordinates.
				if(version > 0 && MarkerAPI.IsLocalCoordSystem)
					Position3d = api.PointToLocal(Position3d);
			}
			
			public string Name { get; private set; }
			public string Number { get; private set; }
			public int Id { get; private set; }
			public string Guid { get; private set; }
			public Vector2 ViewCenter { get; private set; }
			public float ViewScale { get; private set; }
			public Vector2 ViewMarker { get; private set; }
			public string PortId { get; private set; }
			public Vector3 Position3d { get; private set; }
			public bool Is3d { get; private set; }
			public float Aspect { get; private set; }

			public string UUID { get; private set; }

			/// <summary>
			/// SetMarker and SetPort change the sheet in place; no marker timestamp records these
			/// changes.
			/// </summary>
			public void SetMarker(Vector2 viewMarker) {
				ViewMarker = viewMarker;
			}

			public void SetPort(string portId, Vector3 position3d, bool is3d) {
				PortId = portId;
				Position3d = position3d;
				Is3d = is3d;
			}

			public SMarker.Sheet create() {
				
				var s = new SMarker.Sheet();
				s.name = Name;
				s.number = Number;
				s.id = Id;
				s.guid = Guid;
				s.viewCenter = new SMarker.Vector2() { x = ViewCenter.x, y = ViewCenter.y };
				s.viewScale = ViewScale;
				s.viewMarker = new SMarker.Vector2() { x = ViewMarker.x, y = ViewMarker.y };
				s.portId = PortId;
				s.position3d = new SMarker.Vector3() { x = Position3d.x, y = Position3d.y, z = Position3d.z };
				s.is3d = Is3d;
				s.aspect = Aspect;
				s.uuid = UUID;

				if(MarkerAPI.IsLocalCoordSystem)
					s.position3d = api.PointToWorld(s.position3d);

				return s;
			}
		}

		/// <summary>
		/// One clash result between two sides, numbered 0 and 1 for source, category and discipline
		/// mask. The center is converted to local coordinates whenever the local system is active,
		/// with no version check, and converted back to world coordinates in create.
		/// </summary>
		public class ClashItem {

			public ClashItem(SMarker.ClashItem s) {
				Center = new Vector3(s.center);

				if(MarkerAPI.IsLocalCoordSystem)
					Center = api.PointToLocal(Center);

				Distance = s.distance;
				Src0 = s.src0;
				Src1 = s.src1;
				Category0 = s.category0;
				Category1 = s.category1;
				Discipline0 = s.discipline0;
				Discipline1 = s.discipline1;
				Level = s.level;
				Grid1 = s.grid1;
				Grid2 = s.grid2;
			}

			public Vector3 Center { get; private set; }
			public float Distance { get; private set; }
			public string Src0 { get; private set; }
			public string Src1 { get; private set; }
			public string Category0 { get; private set; }
			public string Category1 { get; private set; }
			public int Discipline0 { get; private set; }
			public int Discipline1 { get; private set; }
			public string Level { get; private set; }
			public string Grid1 { get; private set; }
			public string Grid2 { get; private set; }
			
			public SMarker.ClashItem create() {
				var s = new SMarker.ClashItem();
				s.center = new SMarker.Vector3() { x = Center.x, y = Center.y, z = Center.z };
				s.distance = Distance;
				s.src0 = Src0;
				s.src1 = Src1;
				s.category0 = Category0;
				s.category1 = Category1;
				s.discipline0 = Discipline0;
				s.discipline1 = Discipline1;
				s.level = Level;
				s.grid1 = Grid1;
				s.grid2 = Grid2;

				if(MarkerAPI.IsLocalCoordSystem)
					s.center = api.PointToWorld(s.center);

				return s;
			}
		}
		
		/// <summary>
		/// A clash with its items, built in local coordinates. Test and the item values feed the
		/// clash queries near the top of Marker.
		/// </summary>
		public class Clash {
			
			public Clash(SMarker.Clash s, List<SMarker.Selection> selections) {
				
				this.guid = s.guid;
				this.test_guid = s.test_guid;
				this.Name = s.name;
				this.Test = s.test;
				this.Group = s.group;
				
				// A null items list stays null, which the clash queries treat as no match.
				if(s.items != null) {
					int size = s.items.Count;
					this.Items = new List<ClashItem>(size);
					
					for(int i = 0; i < size; ++i)
						this.Items.Add(new ClashItem(s.items[i]));
				}
			}
			
			public string Name { get; private set; }
			public string Test { get; private set; }
			public string Group { get; private set; }
			public List<ClashItem> Items { get; private set; }
			public string guid { get; private set; }
			public string test_guid { get; private set; }

			public SMarker.Clash create() {
				
				var s = new SMarker.Clash();
				s.guid = guid;
				s.test_guid = test_guid;
				s.name = Name;
				s.test = Test;
				s.group = Group;
				
				if(Items != null) {
					int size = Items.Count;
					s.items = new List<SMarker.ClashItem>(size);
					
					for(int i = 0; i < size; ++i)
						s.items.Add(this.Items[i].create());
				}
				
				return s;
			}
		}

		public class MarkupRect {

			public MarkupRect(SMarker.MarkupRect s) {
				center = new Vector2(s.center);
				size = new Vector2(s.size);
				rotation = s.rotation;
			}

			public MarkupRect(Vector2 center, Vector2 size, float rotation) {
				this.center = center;
				this.size = size;
				this.rotation = rotation;
			}
			
			public Vector2 center { get; private set; }
			public Vector2 size { get; private set; }
			public float rotation { get; private set; }

			public SMarker.MarkupRect create() {
				var r = new SMarker.MarkupRect();
				r.center = new SMarker.Vector2() { x = this.center.x, y = this.center.y };
				r.size = new SMarker.Vector2() { x = this.size.x, y = this.size.y};
				r.rotation = this.rotation;

				return r;
			}
		}

		public class MarkupArrow {
			
			public MarkupArrow(SMarker.MarkupArrow s) {
				start = new Vector2(s.start);
				end = new Vector2(s.end);
				size = s.size;
				startType = s.startType;
				endType = s.endType;
			}
			
			public MarkupArrow(Vector2 start, Vector2 end, float size, int startType, int endType) {
				this.start = start;
				this.end = end;
				this.size = size;
				this.startType = startType;
				this.endType = endType;
			}
			
			public Vector2 start { get; private set; }
			public Vector2 end { get; private set; }

			public float size { get; private set; }

			public int startType { get; private set; }
			public int endType { get; private set; }

			public SMarker.MarkupArrow create() {
				var a = new SMarker.MarkupArrow();
				a.start = new SMarker.Vector2() { x = this.start.x, y = this.start.y };
				a.end = new SMarker.Vector2() { x = this.end.x, y = this.end.y };
				a.size = this.size;
				a.startType = this.startType;
				a.endType = this.endType;

				return a;
			}
		
		}

		public class MarkupStroke {

			public MarkupStroke(SMarker.MarkupStroke s) {
				color = s.color;
				thickness = s.thickness;
				type = s.type;
			}

			public MarkupStroke(int color, float thickness, int type) {
				this.color = color;
				this.thickness = thickness;
				this.type = type;
			}
			
			public int color { get; private set; }
			
			public float thickness { get; private set; }
			
			public int type { get; private set; }

			public SMarker.MarkupStroke create() {
				var s = new SMarker.MarkupStroke();
				s.color = this.color;
				s.thickness = this.thickness;
				s.type = this.type;

				return s;
			}

		}

		public class MarkupFill {

			public MarkupFill(SMarker.MarkupFill s) {
				color = s.color;
				opacity = s.opacity;
			}

			public MarkupFill(int color, float opacity) {
				this.color = color;
				this.opacity = opacity;
			}

			
			public int color { get; private set; }
			public float opacity { get; private set; }

			public SMarker.MarkupFill create() {
				var f = new SMarker.MarkupFill();
				f.color = this.color;
				f.opacity = this.opacity;
				return f;
			}

		}

		/// <summary>
		/// Cast to and from SMarker.MarkupAlignment by number.
		/// </summary>
		public enum MarkupAlignment { Left, Center, Right }

		public class MarkupText {

			public MarkupText(SMarker.MarkupText s) {
				text = s.text;
				color = s.color;
				size = s.size;
				alignment = (MarkupAlignment)s.alignment;
			}

			public MarkupText(string text, int color, float size, MarkupAlignment alignment) {
				this.text = text;
				this.color = color;
				this.size = size;
				this.alignment = alignment;
			}

			public string text { get; private set; }

			public int color { get; private set; }

			public float size { get; private set; }

			public Marker.MarkupAlignment alignment { get; private set; }

			public SMarker.MarkupText create() {
				var t = new SMarker.MarkupText();
				t.text = this.text;
				t.color = this.color;
				t.size = this.size;
				t.alignment = (SMarker.MarkupAlignment)this.alignment;
				return t;
			}
		}

		/// <summary>
		/// Cast to and from SMarker.MarkupType by number, so the member order has to match.
		/// </summary>
		public enum MarkupType { None, Arrow, Rect, Ellipse, Text, Callout, Polyline, Pen }

		/// <summary>
		/// One drawing on a markup. Each part is optional, and a null part stays null in both
		/// directions.
		/// </summary>
		public class Markup {
			
			public Markup(SMarker.Markup s) {
				type = (MarkupType)s.type;
				if(s.rect != null) rect = new MarkupRect(s.rect);
				if(s.fill != null) fill = new MarkupFill(s.fill);
				if(s.stroke != null) stroke = new MarkupStroke(s.stroke);
				if(s.text_data != null) text_data = new MarkupText(s.text_data);
				if(s.arrow != null) arrow = new MarkupArrow(s.arrow);
				// Points are copied element by element into a list of the same size; a null list
				// stays null.
				if(s.points != null) {
					int size = s.points.Count;
					points = new List<Vector2>(size);
					for(int i = 0; i < size; ++i)
						points.Add(new Vector2(s.points[i]));
				}
			}

			public Markup(MarkupType type, MarkupRect rect, MarkupFill fill, MarkupStroke stroke, MarkupText text_data, MarkupArrow arrow, List<Vector2> points) {
				this.type = type;
				this.rect = rect;
				this.fill = fill;
				this.stroke = stroke;
				this.text_data = text_data;
				this.arrow = arrow;
				this.points = points;
			}
			
			public MarkupType type { get; private set; }
			public MarkupRect rect { get; private set; }
			public MarkupFill fill { get; private set; }
			public MarkupStroke stroke { get; private set; }
			public MarkupText text_data { get; private set; }
			public MarkupArrow arrow { get; private set; }

			public List<Vector2> points { get; private set; }


			public SMarker.Markup create() {
				var m = new SMarker.Markup();
				m.type = (SMarker.MarkupType)type;
				m.rect = rect == null ? null : rect.create();
				m.fill = fill == null ? null : fill.create();
				m.stroke = stroke == null ? null : stroke.create();
				m.text_data = text_data == null ? null : text_data.create();
				m.arrow = arrow == null ? null : arrow.create();

				if(this.points != null) {
					int size = this.points.Count;
					m.points = new List<SMarker.Vector2>(size);
					for(int i = 0; i < size; ++i)
						m.points.Add(new SMarker.Vector2() { x = this.points[i].x, y = this.points[i].y });
				}

				return m;
			}

		}

		#endregion
	}
}
