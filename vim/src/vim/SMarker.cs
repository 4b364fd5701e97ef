/*
 * Serializes markers and their comment lists to JSON text, and rebuilds markers, marker lists, tag
 * lists and permission sets from parsed LitJson data. Most editable marker fields are written as
 * an object holding a value and, unless the output is for online use, a timestamp. The matching t_
 * property keeps that timestamp, and a MinValue timestamp makes the writer leave the field out.
 * ToJson sends each field through the generic toJson<T>, which passes dates, status and visibility
 * to their own encoders, and FromJson reverses the same encodings. Dates use the fixed format
 * yyyy-MM-dd HH:mm:ss, with dateZero written in place of an unset DateTime.MinValue and read back
 * as MinValue.
 */
using System;
using System.Collections.Generic;
using LitJson;
using amazon.lib;

namespace vim {
	public partial class SMarker {
		/// <summary>
		/// The date encoder writes this in place of DateTime.MinValue, and FromJson and
		/// timestampFromJson turn it back into MinValue when they parse a date, so an unset date
		/// comes back unset after a round trip.
		/// </summary>
		public static DateTime dateZero = new DateTime (2000, 1, 1);
		/// <summary>
		/// Timestamp used for the fields that are written only when all is true, whenever created
		/// is unset, so that those fields are not dropped for lacking a timestamp.
		/// </summary>
		private static DateTime dateCreated = new DateTime (2000, 1, 2);

		public int id { get; set; }
		public string author { get; set; }
		public string guid { get; set; }
		/// <summary>
		/// MinValue means unset. When set, it is also the timestamp ToJson writes for camera,
		/// selections, sectioncuts, sheet and clash.
		/// </summary>
		public DateTime created { get; set; }
		public CameraTransform camera { get; set; }
		public Snapshot snapshot { get; set; }

		/// <summary>
		/// unread and unread_comments are filled only from the "unread" object in FromJson, and
		/// ToJson never writes them.
		/// </summary>
		public bool unread { get; set; }

		public int unread_comments { get; set; }
		public string reporter { get; set; }
		/// <summary>
		/// Each t_ property holds the timestamp of the field just before it. FromJson fills it from
		/// that field's "timestamp" entry, and ToJson leaves the whole field out while it is
		/// DateTime.MinValue.
		/// </summary>
		public DateTime t_reporter { get; set; }
		public List<Line> lines { get; set; }
		public DateTime t_lines { get; set; }
		public string title { get; set; }
		public DateTime t_title { get; set; }
		public StatusEnum status { get; set; }
		public DateTime t_status { get; set; }
		public string assigned { get; set; }
		public DateTime t_assigned { get; set; }
		public List<string> watchers { get; set; }
		public DateTime t_watchers { get; set; }
		public VisibilityEnum visibility { get; set; }
		public DateTime t_visibility { get; set; }
		public List<string> tags { get; set; }
		public DateTime t_tags { get; set; }
		/// <summary>
		/// MinValue means no deadline. It is written as dateZero's text and read back as MinValue.
		/// </summary>
		public DateTime deadline { get; set; }
		public DateTime t_deadline { get; set; }

		public List<Comment> comments { get; set; }

		/// <summary>
		/// Filled from the top-level "updated" string, with dateZero turned into MinValue and a
		/// parse failure leaving it unchanged.
		/// </summary>
		public DateTime last_changes { get; set; }
		/// <summary>
		/// Filled from the top-level "comments" integer in FromJson.
		/// </summary>
		public int last_order_comments { get; set; }
		public int last_request_order_comments { get; set; }
		public List<Selection> selections { get; set; }

		/// <summary>
		/// Written with the created-based timestamp when all is true, and read from
		/// "sectioncuts".value.
		/// </summary>
		public List<Plane> sectioncuts;
		public Sheet sheet { get; set; }

		/// <summary>
		/// Serialized and read under the JSON key "clashes".
		/// </summary>
		public Clash clash { get; set; }

		public int version { get; set; }

		/// <summary>
		/// Written together with markups_comment_guid as one MarkupsAndGUID value under "markup",
		/// timestamped by t_markups. When this is null, no "markup" property is written.
		/// </summary>
		public List<Markup> markups { get; set; }
		public DateTime t_markups { get; set; }

		public string markups_comment_guid { get; set; }

		public Guid GUID;
		public Guid markups_comment_GUID;
		

		public object data;
		public bool changed;


		#region Serialization
		/// <summary>
		/// Returns the marker as one JSON object. all adds created, camera, lines, selections,
		/// sectioncuts, sheet and clashes. online drops every timestamp entry and keeps only the
		/// value wrappers.
		/// </summary>
		public static string ToJson (SMarker m, bool all, bool online) {
            JsonWriter writer = new JsonWriter();
            toJson (m, all, writer, online);
            return writer.ToString ();
        }

        /// <summary>
        /// Writes a date as a JSON string in the fixed format. MinValue is swapped for dateZero, so
        /// an unset date appears as "2000-01-01 00:00:00" and not as year 1.
        /// </summary>
        private static void toJson (System.DateTime value, JsonWriter w) {
			DateTime d = value;
			if (d == DateTime.MinValue)
				d = dateZero;
			JsonMapper.ToJson (d.ToString ("yyyy-MM-dd HH:mm:ss"), w);
		}

		private static void toJson (StatusEnum value, JsonWriter w) {
			StatusEnum e = (StatusEnum)value;
			// Any value other than the three named ones goes to the default branch, and that
			// includes Open and Deleted.
			switch (e) {
			case StatusEnum.InProgress:
				JsonMapper.ToJson ("in_progress", w);
				break;
			case StatusEnum.Closed:
				JsonMapper.ToJson ("closed", w);
				break;
			case StatusEnum.Solved:
				JsonMapper.ToJson ("solved", w);
				break;
			default:
				JsonMapper.ToJson ("open", w);
				break;
			}
		}

		/// <summary>
		/// Visibility is written as an integer: Watchers is 0 and every other value is 1. FromJson
		/// mirrors this, reading 0 as Watchers and any other integer as All.
		/// </summary>
		private static void toJson (VisibilityEnum value, JsonWriter w) {
			VisibilityEnum e = (VisibilityEnum)value;
			switch (e) {
			case VisibilityEnum.Watchers:
				JsonMapper.ToJson (0, w);
				break;
			default:
				JsonMapper.ToJson (1, w);
				break;
			}
        }


        /// <summary>
        /// Writes property: {"value": ..., "timestamp": ...}, or nothing at all. For a value-type T
        /// the null test is always false, so only a MinValue timestamp can skip it.
        /// </summary>
        private static void toJson<T> (string property, T value, DateTime timestamp, JsonWriter w, bool online) {
            if (value == null || timestamp == DateTime.MinValue)
                return;
            w.WritePropertyName (property);
            w.WriteObjectStart ();
            w.WritePropertyName ("value");
			// value is boxed to object first because a generic T cannot be cast straight to
			// DateTime or an enum. These type tests select the string and integer wire encodings
			// instead of JsonMapper's default output.
			if (value is DateTime) {
				toJson ((DateTime)(object)value, w);
			} else if (value is StatusEnum) {
				toJson ((StatusEnum)(object)value, w);
            } else if (value is VisibilityEnum) {
				toJson ((VisibilityEnum)(object)value, w);
            } else {
                // Every other type, including strings, lists and MarkupsAndGUID, is handed to
                // JsonMapper as it is.
                JsonMapper.ToJson (value, w);
            }
            // The timestamp uses the date format but does not swap in dateZero. That swap is never
            // needed, because a MinValue timestamp has already returned at the top.
            if (!online) {
                w.WritePropertyName ("timestamp");
                JsonMapper.ToJson (timestamp.ToString ("yyyy-MM-dd HH:mm:ss"), w);
            }
            w.WriteObjectEnd ();
        }

        private static void toJson (SMarker m, bool all, JsonWriter w, bool online) {
            w.WriteObjectStart ();
            if (all) {
                // Example: with created unset, dt is 2000-01-02 00:00:00. Camera and the others
                // are still written whenever they are non-null, with that timestamp in offline
                // output, while created itself is skipped by the check below.
                DateTime dt = SMarker.dateCreated;
                if (m.created != DateTime.MinValue)
                    dt = m.created;
                // created serves as its own timestamp, so it is written only when set.
                if (m.created != DateTime.MinValue)
                    toJson ("created", m.created, m.created, w, online);
                toJson ("camera", m.camera, dt, w, online);
                // lines uses its own t_lines timestamp, unlike the other fields in this block, so
                // it can be dropped even when all is true.
                toJson ("lines", m.lines, m.t_lines, w, online);
                toJson ("selections", m.selections, dt, w, online);
				toJson ("sectioncuts", m.sectioncuts, dt, w, online);
                toJson ("sheet", m.sheet, dt, w, online);
                toJson ("clashes", m.clash, dt, w, online);
            }
            // These fields are written whatever all is, and each is skipped when its timestamp is
            // MinValue or its reference value is null. status, visibility and deadline are value
            // types, so only their timestamps can drop them.
            toJson ("reporter", m.reporter, m.t_reporter, w, online);
            toJson ("title", m.title, m.t_title, w, online);
            toJson ("status", m.status, m.t_status, w, online);
            toJson ("assignee", m.assigned, m.t_assigned, w, online);
            toJson ("watchers", m.watchers, m.t_watchers, w, online);
            toJson ("visibility", m.visibility, m.t_visibility, w, online);
            toJson ("tags", m.tags, m.t_tags, w, online);
            toJson ("deadline", m.deadline, m.t_deadline, w, online);
            // Markups and their comment guid are packed into one object so that they share
            // t_markups and are written and read as a unit.
            if (m.markups != null) {
                MarkupsAndGUID mg = new MarkupsAndGUID ();
                mg.markups = m.markups;
                mg.guid = m.markups_comment_guid;
                toJson ("markup", mg, m.t_markups, w, online);
            }
            w.WriteObjectEnd ();
        }

        /// <summary>
        /// Returns the comments as a JSON array with one object per comment, in list order.
        /// </summary>
        public static string ToJson (List<Comment> list, bool online) {
            JsonWriter writer = new JsonWriter();
            toJson (list, writer, online);
            return writer.ToString ();
        }


        private static void toJson (List<Comment> list, JsonWriter w, bool online) {
            w.WriteArrayStart ();
            // Each object starts with uuid, then created and reporter only when they are set, then
            // type followed by the fields for that type.
            foreach (Comment c in list) {
                w.WriteObjectStart ();

                w.WritePropertyName ("uuid");
                w.Write (c.guid);

                // An unset created date is left out here, not written as dateZero the way marker
                // dates are.
                if (c.created != DateTime.MinValue) {
                    w.WritePropertyName ("created");
                    JsonMapper.ToJson (c.created.ToString ("yyyy-MM-dd HH:mm:ss"), w);
                }
                if (c.reporter != null) {
                    w.WritePropertyName ("reporter");
                    w.Write (c.reporter);
                }
                w.WritePropertyName ("type");
                switch (c.type) {
                case Comment.CommentType.Text:
                    JsonMapper.ToJson ("text", w);
                    if (c.text != null) {
                        w.WritePropertyName ("text");
                        w.Write (c.text);
                    }
                    break;
                // Attachments are typed "file" and always carry size. filename is added only when
                // it is non-null.
                case Comment.CommentType.Attachment:
                    JsonMapper.ToJson ("file", w);
                    w.WritePropertyName ("size");
                    w.Write (c.size);
                    if (c.filename != null) {
                        w.WritePropertyName ("filename");
                        w.Write (c.filename);
                    }
                    break;
                case Comment.CommentType.Markups:
                {
                    JsonMapper.ToJson ("markup", w);
                    w.WritePropertyName ("size");
                    w.Write (c.size);
                    if (c.filename != null) {
                        w.WritePropertyName ("filename");
                        w.Write (c.filename);
                    }
                    // A null markup list is written as an empty array, so the "markup" property is
                    // always an array.
                    List<Markup> l = c.markups;
                    if (l == null)
                    {
                        l = new List<Markup>();
                    }
                    w.WritePropertyName("markup");
                    JsonMapper.ToJson(l, w);
                    break;
                }
                // A differences comment lists what changed between prev_marker and new_marker.
                // Each Field flag set in differences adds one entry with old and new values, and
                // fields whose flag is clear are left out. Example: with Title and Status set,
                // diff holds only "title" and "status". Both markers are dereferenced, so they
                // must be non-null whenever any flag is set.
                case Comment.CommentType.Differences: {
                    JsonMapper.ToJson ("diff", w);
                    w.WritePropertyName ("diff");
                    w.WriteObjectStart ();
                    if (0 != (c.differences & Field.Reporter)) {
                        w.WritePropertyName ("reporter");
                        w.WriteObjectStart ();
                        {
                            w.WritePropertyName ("old");
                            // Null strings are written as empty strings, so old and new are always
                            // JSON strings.
                            w.Write (c.prev_marker.reporter ?? string.Empty);
                            w.WritePropertyName ("new");
                            w.Write (c.new_marker.reporter ?? string.Empty);
                        }
                        w.WriteObjectEnd ();
                    }
                    if (0 != (c.differences & Field.Lines)) {
                        w.WritePropertyName ("lines");
                        w.WriteObjectStart ();
                        {
                            w.WritePropertyName ("old");
                            // Null lists are written as empty arrays, so old and new are always
                            // JSON arrays.
                            if (c.prev_marker.lines != null)
                                JsonMapper.ToJson (c.prev_marker.lines, w);
                            else
                                JsonMapper.ToJson (new List<Line> (), w);
                            w.WritePropertyName ("new");
                            if (c.new_marker.lines != null)
                                JsonMapper.ToJson (c.new_marker.lines, w);
                            else
                                JsonMapper.ToJson (new List<Line> (), w);
                        }
                        w.WriteObjectEnd ();
                    }
                    if (0 != (c.differences & Field.Title)) {
                        w.WritePropertyName ("title");
                        w.WriteObjectStart ();
                        {
                            w.WritePropertyName ("old");
                            w.Write (c.prev_marker.title ?? string.Empty);
                            w.WritePropertyName ("new");
                            w.Write (c.new_marker.title ?? string.Empty);
                        }
                        w.WriteObjectEnd ();
                    }
                    if (0 != (c.differences & Field.Status)) {
                        w.WritePropertyName ("status");
                        w.WriteObjectStart ();
                        {
                            w.WritePropertyName ("old");
                            // Uses the same string encoding as the marker's own status field.
                            toJson (c.prev_marker.status, w);
                            w.WritePropertyName ("new");
                            toJson (c.new_marker.status, w);
                        }
                        w.WriteObjectEnd ();
                    }
                    if (0 != (c.differences & Field.Assigned)) {
                        w.WritePropertyName ("assignee");
                        w.WriteObjectStart ();
                        {
                            w.WritePropertyName ("old");
                            w.Write (c.prev_marker.assigned ?? string.Empty);
                            w.WritePropertyName ("new");
                            w.Write (c.new_marker.assigned ?? string.Empty);
                        }
                        w.WriteObjectEnd ();
                    }
                    if (0 != (c.differences & Field.WatcherS)) {
                        w.WritePropertyName ("watchers");
                        w.WriteObjectStart ();
                        {
                            w.WritePropertyName ("old");
                            if (c.prev_marker.watchers != null)
                                JsonMapper.ToJson (c.prev_marker.watchers, w);
                            else
                                JsonMapper.ToJson (new List<string> (), w);
                            w.WritePropertyName ("new");
                            if (c.new_marker.watchers != null)
                                JsonMapper.ToJson (c.new_marker.watchers, w);
                            else
                                JsonMapper.ToJson (new List<string> (), w);
                        }
                        w.WriteObjectEnd ();
                    }
                    if (0 != (c.differences & Field.Visibility)) {
                        w.WritePropertyName ("visibility");
                        w.WriteObjectStart ();
                        {
                            w.WritePropertyName ("old");
                            // Uses the same 0/1 integer encoding as the marker's visibility field.
                            toJson (c.prev_marker.visibility, w);
                            w.WritePropertyName ("new");
                            toJson (c.new_marker.visibility, w);
                        }
                        w.WriteObjectEnd ();
                    }
                    if (0 != (c.differences & Field.Tags)) {
                        w.WritePropertyName ("tags");
                        w.WriteObjectStart ();
                        {
                            w.WritePropertyName ("old");
                            if (c.prev_marker.tags != null)
                                JsonMapper.ToJson (c.prev_marker.tags, w);
                            else
                                JsonMapper.ToJson (new List<string> (), w);
                            w.WritePropertyName ("new");
                            if (c.new_marker.tags != null)
                                JsonMapper.ToJson (c.new_marker.tags, w);
                            else
                                JsonMapper.ToJson (new List<string> (), w);
                        }
                        w.WriteObjectEnd ();
                    }
                    if (0 != (c.differences & Field.Deadline)) {
                        w.WritePropertyName ("deadline");
                        w.WriteObjectStart ();
                        {
                            w.WritePropertyName ("old");
                            // Goes through the date encoder, so an unset deadline shows as
                            // dateZero's text.
                            toJson (c.prev_marker.deadline, w);
                            w.WritePropertyName ("new");
                            toJson (c.new_marker.deadline, w);
                        }
                        w.WriteObjectEnd ();
                    }
                    w.WriteObjectEnd ();
                    break;
                }
                } // switch
                w.WriteObjectEnd ();
            }
            w.WriteArrayEnd ();
        }

        /// <summary>
        /// Decodes a bit mask: bit value 1 sets author, 2 sets assigned and 4 sets user. Example: 5
        /// gives author and user true and assigned false. Bits above 4 are ignored.
        /// </summary>
        private static SPermission permissionFromInt (int ivalue) {
            SPermission p = new SPermission();
            p.author = ((ivalue & 1) != 0);
            p.assigned = ((ivalue & 2) != 0);
            p.user = ((ivalue & 4) != 0);
            return p;
        }

        /// <summary>
        /// Fills p.ops in place from named integer masks, with one fixed index per key, from 0 for
        /// createMarker to 35 for archiveProject. A null json or a missing key leaves the matching
        /// entries as p already held them. p.ops needs at least 36 slots.
        /// </summary>
        public static void PermissionsFromJson (LitJson.JsonData json, SPermissions p) {
            if (json == null)
                return;
            int ivalue;
            if (json.TryGetValue ("createMarker", out ivalue))
                p.ops [0] = permissionFromInt (ivalue);
            if (json.TryGetValue ("createTag", out ivalue))
                p.ops [1] = permissionFromInt (ivalue);
            if (json.TryGetValue ("createComment", out ivalue))
                p.ops [2] = permissionFromInt (ivalue);
            if (json.TryGetValue ("deleteMarker", out ivalue))
                p.ops [3] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeReporter", out ivalue))
                p.ops [4] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeTitle", out ivalue))
                p.ops [5] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeStatus", out ivalue))
                p.ops [6] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeAssigned", out ivalue))
                p.ops [7] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeWatchers", out ivalue))
                p.ops [8] = permissionFromInt (ivalue);
            if (json.TryGetValue ("watchMarker", out ivalue))
                p.ops [9] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeVisibility", out ivalue))
                p.ops [10] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeTags", out ivalue))
                p.ops [11] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeDeadline", out ivalue))
                p.ops [12] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeMarkup", out ivalue))
                p.ops [13] = permissionFromInt (ivalue);
            if (json.TryGetValue ("closeIssue", out ivalue))
                p.ops [14] = permissionFromInt (ivalue);
            if (json.TryGetValue ("edit3d", out ivalue))
                p.ops [15] = permissionFromInt (ivalue);
            if (json.TryGetValue ("append3d", out ivalue))
                p.ops [16] = permissionFromInt (ivalue);
            if (json.TryGetValue ("edit2d", out ivalue))
                p.ops [17] = permissionFromInt (ivalue);
            if (json.TryGetValue ("append2d", out ivalue))
                p.ops [18] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeVideotracks", out ivalue))
                p.ops [19] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeViewpoints", out ivalue))
                p.ops [20] = permissionFromInt (ivalue);
            if (json.TryGetValue ("viewPublicIssue", out ivalue))
                p.ops [21] = permissionFromInt (ivalue);
            if (json.TryGetValue ("manageProjectRights", out ivalue))
                p.ops [22] = permissionFromInt (ivalue);
            if (json.TryGetValue ("revertProjectToOlderRevision", out ivalue))
                p.ops [23] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeProjectOwner", out ivalue))
                p.ops [24] = permissionFromInt (ivalue);
            if (json.TryGetValue ("createProject", out ivalue))
                p.ops [25] = permissionFromInt (ivalue);
            if (json.TryGetValue ("deleteProject", out ivalue))
                p.ops [26] = permissionFromInt (ivalue);
            if (json.TryGetValue ("inviteNewLicenseMember", out ivalue))
                p.ops [27] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeGuest", out ivalue))
                p.ops [28] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeCollaborator", out ivalue))
                p.ops [29] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeContentCreator", out ivalue))
                p.ops [30] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeAdministrate", out ivalue))
                p.ops [31] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeSuperAdministrate", out ivalue))
                p.ops [32] = permissionFromInt (ivalue);
            if (json.TryGetValue ("changeMetadata", out ivalue))
                p.ops [33] = permissionFromInt (ivalue);
            if (json.TryGetValue ("controlSyncVimed", out ivalue))
                p.ops [34] = permissionFromInt (ivalue);
            if (json.TryGetValue ("archiveProject", out ivalue))
                p.ops [35] = permissionFromInt (ivalue);
        }

        /// <summary>
        /// Reads the "timestamp" string of a field wrapper. A missing, unparsable or dateZero value
        /// gives MinValue, which in turn makes ToJson leave that field out.
        /// </summary>
        private static DateTime timestampFromJson (LitJson.JsonData json) {
            DateTime t = DateTime.MinValue;
            string str;
            if (json.TryGetValue ("timestamp", out str)) {
                try {
                    t = DateTime.Parse (str);
                    if (t == dateZero)
                        t = DateTime.MinValue;
                } catch (Exception) {
                    ;
                }
            }
            return t;
        }
        
        /// <summary>
        /// Maps wire strings back to StatusEnum, accepting "deleted" as well as the strings the
        /// writer produces. A null or unrecognised string gives Open.
        /// </summary>
        private static StatusEnum toStatusEnum (string svalue) {
            if ("in_progress".Equals (svalue))
                return StatusEnum.InProgress;
            else if ("closed".Equals (svalue))
                return StatusEnum.Closed;
			else if ("solved".Equals (svalue))
				return StatusEnum.Solved;
			else if ("deleted".Equals (svalue))
				return StatusEnum.Deleted;
            return StatusEnum.Open;
        }

        /// <summary>
        /// Builds one marker from a JSON object in which every key is optional, and a missing key
        /// leaves its property at the default. Most fields are read from {value, timestamp}
        /// wrappers, while id, version, updated and comments are plain top-level values.
        /// </summary>
        public static SMarker FromJson (LitJson.JsonData json) {
            SMarker iss = new SMarker ();
            JsonData jobj;
            string str;
            if (json.TryGetValue ("uuid", out str))
                iss.guid = str;
            // Runs after guid has been assigned, whether or not "uuid" was present.
            iss.update_GUID ();
            int ivalue;
            if (json.TryGetValue ("id", out ivalue))
                iss.id = ivalue;
            if (json.TryGetValue ("version", out ivalue))
                iss.version = ivalue;
            // The author is taken from the nested author.email string.
            if (json.TryGetValue ("author", out jobj)) {
                if (jobj.TryGetValue ("email", out str))
                    iss.author = str;
			}
			// A parse failure is swallowed and leaves last_changes at MinValue.
			if (json.TryGetValue ("updated", out str)) {
				try {
					iss.last_changes = DateTime.Parse (str);
					if (iss.last_changes == dateZero)
						iss.last_changes = DateTime.MinValue;
				} catch (Exception) {
					;
				}
			}
			// Here "comments" is an integer count and not a list.
			if (json.TryGetValue ("comments", out ivalue)) {
                iss.last_order_comments = ivalue;
			}
			// Only the value is read. The timestamp is ignored, since ToJson uses created as its
			// own timestamp.
			if (json.TryGetValue ("created", out jobj)) {
				if (jobj.TryGetValue ("value", out str)) {
					try {
						iss.created = DateTime.Parse (str);
						if (iss.created == SMarker.dateZero)
							iss.created = DateTime.MinValue;
					} catch (Exception) {
						;
					}
				}
			}
            // Each of these sections has its own try block that logs failures, so one malformed
            // section leaves only that property null and parsing goes on. Each value is turned
            // back into JSON text and then mapped to the target type. Their timestamps are not
            // read.
            try {
                if (json.TryGetValue ("camera", out jobj)) {
                    if (jobj.TryGetValue ("value", out jobj) && jobj != null)
                        iss.camera = (CameraTransform)JsonMapper.TryToObject<CameraTransform> (JsonMapper.ToJson (jobj));
                }
            } catch (Exception x) {
                Log.Write ("Error parsing CameraTransform : {0}", x.Message);
            }
            try {
                if (json.TryGetValue ("selections", out jobj)) {
                    if (jobj.TryGetValue ("value", out jobj) && jobj != null)
                        iss.selections = (List<Selection>)JsonMapper.TryToObject<List<Selection>> (JsonMapper.ToJson (jobj));
                }
            } catch (Exception x) {
                Log.Write ("Error parsing selections : {0}", x.Message);
            }
            try {
				if (json.TryGetValue ("sectioncuts", out jobj)) {
					if (jobj.TryGetValue ("value", out jobj) && jobj != null)
						iss.sectioncuts = (List<Plane>)JsonMapper.TryToObject<List<Plane>> (JsonMapper.ToJson (jobj));
                }
            } catch (Exception x) {
				Log.Write ("Error parsing sectioncuts : {0}", x.Message);
            }
            try {
				if (json.TryGetValue ("sheet", out jobj)) {
					// A sheet value that is a JSON array is ignored, leaving sheet null.
					if (jobj.TryGetValue ("value", out jobj) && jobj != null && !jobj.IsArray)
						iss.sheet = (Sheet)JsonMapper.TryToObject<Sheet> (JsonMapper.ToJson (jobj));
				}
			} catch (Exception x) {
				Log.Write ("Error parsing Sheet : {0}", x.Message);
			}
			try {
				if (json.TryGetValue ("clashes", out jobj)) {
					if (jobj.TryGetValue ("value", out jobj) && jobj != null)
						iss.clash = (Clash)JsonMapper.TryToObject<Clash> (JsonMapper.ToJson (jobj));
				}
			} catch (Exception x) {
				Log.Write ("Error parsing Clashes : {0}", x.Message);
			}
            if (json.TryGetValue ("reporter", out jobj)) {
                iss.t_reporter = timestampFromJson (jobj);
                if (jobj.TryGetValue ("value", out str))
                    iss.reporter = str;
            }
            // No try block surrounds this section, so an exception while converting lines ends
            // FromJson.
            if (json.TryGetValue ("lines", out jobj)) {
                if (jobj.TryGetValue ("value", out jobj) && jobj != null)
                    iss.lines = (List<SMarker.Line>)JsonMapper.TryToObject<List<SMarker.Line>> (JsonMapper.ToJson (jobj));
            }
            if (json.TryGetValue ("title", out jobj)) {
                iss.t_title = timestampFromJson (jobj);
                if (jobj.TryGetValue ("value", out str))
                    iss.title = str;
            }
            if (json.TryGetValue ("status", out jobj)) {
                iss.t_status = timestampFromJson (jobj);
                if (jobj.TryGetValue ("value", out str))
                    iss.status = toStatusEnum (str);
            }
            if (json.TryGetValue ("assignee", out jobj)) {
                iss.t_assigned = timestampFromJson (jobj);
                if (jobj.TryGetValue ("value", out str))
                    iss.assigned = str;
            }
            if (json.TryGetValue ("watchers", out jobj)) {
                iss.t_watchers = timestampFromJson (jobj);
                if (jobj.TryGetValue ("value", out jobj) && jobj != null)
                    iss.watchers = (List<string>)JsonMapper.TryToObject<List<string>> (JsonMapper.ToJson (jobj));
            }
            if (json.TryGetValue ("visibility", out jobj)) {
                iss.t_visibility = timestampFromJson (jobj);
                // Reverses the visibility encoding: 0 gives Watchers and any other integer gives
                // All.
                if (jobj.TryGetValue ("value", out ivalue)) {
                    if (ivalue == 0)
                        iss.visibility = VisibilityEnum.Watchers;
                    else
                        iss.visibility = VisibilityEnum.All;
                }
            }
            if (json.TryGetValue ("tags", out jobj)) {
                iss.t_tags = timestampFromJson (jobj);
                if (jobj.TryGetValue ("value", out jobj) && jobj != null)
                    iss.tags = (List<string>)JsonMapper.TryToObject<List<string>> (JsonMapper.ToJson (jobj));
            }
            if (json.TryGetValue ("deadline", out jobj)) {
                iss.t_deadline = timestampFromJson (jobj);
                // Parsed the same way as created. A failure leaves deadline at MinValue, the
                // default for a DateTime property.
                if (jobj.TryGetValue ("value", out str)) {
                    try {
                        iss.deadline = DateTime.Parse (str);
                        if (iss.deadline == dateZero)
                            iss.deadline = DateTime.MinValue;
                    } catch (Exception) {
                        ;
                    }
                }
            }
            // The snapshot always gets the file name "snapshot.png", and its links come from
            // preview.original and preview.small.
            if (json.TryGetValue ("preview", out jobj)) {
                iss.snapshot = new Snapshot ();
                iss.snapshot.filename = "snapshot.png";
                if (jobj.TryGetValue ("original", out str))
                    iss.snapshot.links.original = str;
                if (jobj.TryGetValue ("small", out str))
                    iss.snapshot.links.small = str;
            }

			// "unread" is an object that holds the unread comment count and the issue flag.
			if (json.TryGetValue ("unread", out jobj)) {
				if (jobj.TryGetValue ("comments", out ivalue))
                    iss.unread_comments = ivalue;
                bool unread;
				if (jobj.TryGetValue ("issue", out unread))
                    iss.unread = unread;
			}

            // Failures in the markup section are swallowed without logging, leaving markups null.
            try {
                if (json.TryGetValue("markup", out jobj)) {
                    iss.t_markups = timestampFromJson(jobj);
                    if (jobj.TryGetValue("value", out jobj) && jobj != null) {
                        // The value has the MarkupsAndGUID shape that ToJson writes under
                        // "markup", so markups and markups_comment_guid round-trip together.
                        // update_markup_GUID runs only when that value has decoded.
                        MarkupsAndGUID mg = (MarkupsAndGUID) JsonMapper.TryToObject<MarkupsAndGUID>(JsonMapper.ToJson(jobj));
                        if (mg != null) {
                            iss.markups = mg.markups;
                            iss.markups_comment_guid = mg.guid;
                            iss.update_markup_GUID();
                        }
                    }
                }
            } catch (System.Exception)
            {
            }

            return iss;
        }

        /// <summary>
        /// Returns null for null or non-array input, and otherwise one marker per element in order.
        /// An exception from FromJson for any element ends the whole call.
        /// </summary>
        public static List<SMarker> ListFromJson (LitJson.JsonData json) {
            JsonData jroot = json;
            if (jroot != null && jroot.IsArray) {
                int num = jroot.Count;
                List<SMarker> list = new List<SMarker> (num);
                for (int i = 0; i < num; ++i) {
                    SMarker iss = vim.SMarker.FromJson (jroot [i]);
                    list.Add (iss);
                }
                return list;
            }
            return null;
        }
        #endregion
        
        /// <summary>
        /// Reads the "tags" array of json and keeps only its string entries. Example: ["a", 3, "b"]
        /// gives ["a", "b"]. An empty array gives an empty list, while a missing key or a non-array
        /// value gives null.
        /// </summary>
        public static List<string> TagsFromJson (LitJson.JsonData json) {
            JsonData jvalue;
            if (json.TryGetValue ("tags", out jvalue)) {
            	if (jvalue != null && jvalue.IsArray) {
	                int num = jvalue.Count;
	                List<string> list = new List<string> (num);
	                for (int i = 0; i < num; ++i) {
	                    if (jvalue [i].IsString) {
	                        string s = jvalue [i].ToString ();
	                        list.Add (s);
	                    }
	                }
	                return list;
	            }
	            return null;
            }
            return null;
        }

    }
}
