/*
 * Converts marker comment data between server JSON and the in-memory marker model, and keeps the
 * marker's local state in sync with incoming copies. CommentFromJson maps one JSON object,
 * including an optional "diff" section, onto a Comment; CommentsFromJson applies it to each
 * element of an array. The merge methods copy fields from another SMarker, and insertComments
 * merges comments by GUID while keeping them sorted by id. Each GUID is held both as text and as a
 * Guid, and the update_* pair must run before serializing and after deserializing to keep the two
 * matched. ToLocal and ToWorld convert the camera, sheet and section cuts in place between world
 * and local coordinates.
 */
namespace vim {

using System;
using System.IO;





public partial class SMarker {

  /// <summary>
  /// Each key is read only if present, so any key missing from the JSON leaves the Comment's
  /// default value in place.
  /// </summary>
  public static Comment CommentFromJson(LitJson.JsonData json) {
    Comment cmt = new Comment();
    string value;
    if (json.TryGetValue("uuid", out value))
    {
      cmt.guid = value;
      // The text "uuid" is parsed into the Guid form right away, because merging and lookups
      // compare comments by GUID rather than by the string.
      cmt.update_GUID();
    }
    if(json.TryGetValue("type", out value))
    {
      // Any "type" value other than "file", "markup" or "diff" becomes Text. If the key is
      // missing, the type stays at its default.
      if ("file".Equals(value))
      {
        cmt.type = Comment.CommentType.Attachment;
      }
      else if ("markup".Equals(value))
      {
        cmt.type = Comment.CommentType.Markups;
      }
      else if ("diff".Equals(value))
      {
        cmt.type = Comment.CommentType.Differences;
      }
      else
      {
        cmt.type = Comment.CommentType.Text;
      }
    }
    int ivalue;
    LitJson.JsonData author;
    // Only the author's e-mail is kept, so an "author" object without an "email" leaves author
    // unchanged.
    if (json.TryGetValue("author", out author) && author.TryGetValue("email", out value))
    {
      cmt.author = value;
    }
    if (json.TryGetValue("created", out value))
    {
      // If the date fails to parse, the exception is swallowed and created keeps its default. A
      // value equal to dateZero is stored as DateTime.MinValue, which is the value SMarker.from
      // treats as "not set".
      try
      {
        cmt.created = DateTime.Parse(value);
        if (cmt.created == dateZero) cmt.created = DateTime.MinValue;
      }
      catch { }
    }
    if (json.TryGetValue("id", out ivalue))
    {
        cmt.id = ivalue;
    }
    if (json.TryGetValue("reporter", out value))
    {
      cmt.reporter = value;
    }
    if (json.TryGetValue("text", out value))
    {
      cmt.text = value;
    }
    if (json.TryGetValue("filename", out value))
    {
      cmt.filename = value;
    }
    if (json.TryGetValue("mimetype", out value))
    {
      cmt.mime_type = value;
    }
    if (json.TryGetValue("size", out ivalue))
    {
      cmt.size = ivalue;
    }
    LitJson.JsonData preview;
    // The small and original preview links are set independently, so either one can be missing.
    if (json.TryGetValue("preview", out preview) && preview != null) {
        if (preview.TryGetValue("original", out value))
        {
            cmt.links.original = value;
        }
        if (preview.TryGetValue("small", out value))
        {
            cmt.links.small = value;
        }
    }
    LitJson.JsonData data;
    if (json.TryGetValue("markup", out data) && data != null) {
        // Converts the JsonData to text and maps that text onto a typed list. The same round trip
        // is used below for lines, watchers and tags.
        cmt.markups = (System.Collections.Generic.List<Markup>)LitJson.JsonMapper.TryToObject<System.Collections.Generic.List<Markup>>(LitJson.JsonMapper.ToJson(data));
    }
    // Both Diff objects are created as soon as a "diff" key exists, even if it has no recognised
    // fields. For each field that is present, its flag is OR-ed into differences and its "old" and
    // "new" values go to prev_marker and new_marker.
    if (json.TryGetValue("diff", out data) && data != null) {
      cmt.prev_marker = new SMarker.Diff();
      cmt.new_marker = new SMarker.Diff();
      LitJson.JsonData diff;
      if (data.TryGetValue("reporter", out diff) && diff != null) {
        cmt.differences |= Field.Reporter;
        if(diff.TryGetValue("old", out value)) {
          cmt.prev_marker.reporter = value;
        }
        if(diff.TryGetValue("new", out value)) {
          cmt.new_marker.reporter = value;
        }
      }
      if (data.TryGetValue("lines", out diff) && diff != null) {
        cmt.differences |= Field.Lines;
        LitJson.JsonData rlines;
        if(diff.TryGetValue("old", out rlines) && rlines != null) {
          cmt.prev_marker.lines = (System.Collections.Generic.List<Line>)LitJson.JsonMapper.TryToObject<System.Collections.Generic.List<Line>>(LitJson.JsonMapper.ToJson(rlines));
        }
        if (diff.TryGetValue("new", out rlines) && rlines != null) {
          cmt.new_marker.lines = (System.Collections.Generic.List<Line>)LitJson.JsonMapper.TryToObject<System.Collections.Generic.List<Line>>(LitJson.JsonMapper.ToJson(rlines));
        }
      }
      if (data.TryGetValue("title", out diff) && diff != null) {
        cmt.differences |= Field.Title;
        if(diff.TryGetValue("old", out value)) {
          cmt.prev_marker.title = value;
        }
        if (diff.TryGetValue("new", out value)) {
          cmt.new_marker.title = value;
        }
      }
      if (data.TryGetValue("status", out diff) && diff != null) {
        cmt.differences |= Field.Status;
        if(diff.TryGetValue("old", out value)) {
          cmt.prev_marker.status = toStatusEnum(value);
        }
        if (diff.TryGetValue("new", out value)) {
          cmt.new_marker.status = toStatusEnum(value);
        }
      }
      if (data.TryGetValue("assignee", out diff) && diff != null) {
        cmt.differences |= Field.Assigned;
        if (diff.TryGetValue("old", out value)) {
          cmt.prev_marker.assigned = value;
        }
        if (diff.TryGetValue("new", out value)) {
          cmt.new_marker.assigned = value;
        }
      }
      if (data.TryGetValue("watchers", out diff) && diff != null) {
        cmt.differences |= Field.WatcherS;
        LitJson.JsonData w;
        if (diff.TryGetValue("old", out w) && w != null) {
          cmt.prev_marker.watchers = (System.Collections.Generic.List<string>)LitJson.JsonMapper.TryToObject<System.Collections.Generic.List<string>>(LitJson.JsonMapper.ToJson(w));
        }
        if (diff.TryGetValue("new", out w) && w != null) {
          cmt.new_marker.watchers = (System.Collections.Generic.List<string>)LitJson.JsonMapper.TryToObject<System.Collections.Generic.List<string>>(LitJson.JsonMapper.ToJson(w));
        }
      }
      if (data.TryGetValue("visibility", out diff) && diff != null) {
        cmt.differences |= Field.Visibility;
        // Visibility arrives as an integer: 0 maps to Watchers and any other value maps to All.
        // For example, 2 gives All.
        if(diff.TryGetValue("old", out ivalue)) {
          if (ivalue == 0) {
            cmt.prev_marker.visibility = SMarker.VisibilityEnum.Watchers;
          } else {
            cmt.prev_marker.visibility = SMarker.VisibilityEnum.All;
          }
        }
        if(diff.TryGetValue("new", out ivalue)) {
          if (ivalue == 0) {
            cmt.new_marker.visibility = VisibilityEnum.Watchers;
          } else {
            cmt.new_marker.visibility = VisibilityEnum.All;
          }
        }
      }
      if (data.TryGetValue("tags", out diff) && diff != null) {
        cmt.differences |= Field.Tags;
        LitJson.JsonData tags;
        if (diff.TryGetValue("old", out tags) && tags != null) {
          cmt.prev_marker.tags = (System.Collections.Generic.List<string>)LitJson.JsonMapper.TryToObject<System.Collections.Generic.List<string>>(LitJson.JsonMapper.ToJson(tags));
        }
        if (diff.TryGetValue("new", out tags) && tags != null) {
          cmt.new_marker.tags = (System.Collections.Generic.List<string>)LitJson.JsonMapper.TryToObject<System.Collections.Generic.List<string>>(LitJson.JsonMapper.ToJson(tags));
        }
      }
      if (data.TryGetValue("deadline", out diff) && diff != null) {
        cmt.differences |= Field.Deadline;
        // Deadlines follow the same rule as created: a parse failure is ignored, and a value equal
        // to dateZero is stored as DateTime.MinValue.
        if(diff.TryGetValue("old", out value)) {
          try {
            cmt.prev_marker.deadline = DateTime.Parse(value);
            if (cmt.prev_marker.deadline == dateZero) cmt.prev_marker.deadline = DateTime.MinValue;
          }
          catch { }
        }
        if(diff.TryGetValue("new", out value)) {
          try {
            cmt.new_marker.deadline = DateTime.Parse(value);
            if (cmt.new_marker.deadline == dateZero) cmt.new_marker.deadline = DateTime.MinValue;
          }
          catch { }
        }
      }
    }
    return cmt;
  }

  /// <summary>
  /// Returns null when the input is not an array, and an empty list for an empty array. Otherwise
  /// the list keeps the element order of the JSON array.
  /// </summary>
  public static System.Collections.Generic.List<Comment> CommentsFromJson(LitJson.JsonData json) {
    var jsonIs = json;
    if (jsonIs.IsArray)
    {
      var size = jsonIs.Count;
      System.Collections.Generic.List<Comment> res = new System.Collections.Generic.List<Comment>(size);
      for (var idx = 0; idx < size; idx += 1)
      {
        Comment cmt = CommentFromJson(jsonIs[idx]);
        res.Add(cmt);
      }
      return res;
    }
    return null;
  }
  /// <summary>
  /// Copies the Guid into its text form only when the Guid is not Guid.Empty, so an unset Guid
  /// never overwrites existing text.
  /// </summary>
  public void update_markup_guid() {
    if (markups_comment_GUID != Guid.Empty) {
      markups_comment_guid = markups_comment_GUID.ToString();
    }
  }
  /// <summary>
  /// Writes the Guid-to-text direction for both the marker GUID and the markups comment GUID.
  /// </summary>
  public void update_guid() {
    if (GUID != Guid.Empty) {
      guid = GUID.ToString();
    }
    update_markup_guid();
  }
  /// <summary>
  /// Parses the text into the Guid. Empty, null or unparsable text all give Guid.Empty, because the
  /// catch handles the failed case.
  /// </summary>
  public void update_markup_GUID() {
    if (string.IsNullOrEmpty(markups_comment_guid)) {
      markups_comment_GUID = Guid.Empty;
    } else {
      try {
        markups_comment_GUID = new Guid(markups_comment_guid);
      }
      catch {
        markups_comment_GUID = Guid.Empty;
      }
    }
  }
  /// <summary>
  /// Reads the text-to-Guid direction for the marker, then for the markups comment GUID.
  /// </summary>
  public void update_GUID() {
    if (string.IsNullOrEmpty(guid)) {
      GUID = Guid.Empty;
    } else {
      try {
        GUID = new Guid(guid);
      }
      catch {
        GUID = Guid.Empty;
      }
    }
    update_markup_GUID();
  }
  /// <summary>
  /// Serialization writes the string fields, so the Guid values must be copied into them first.
  /// </summary>
  public void BeforeSerialize() {
    update_guid();
  }
  /// <summary>
  /// Only the string fields are filled by deserialization, so the Guid fields are rebuilt from them
  /// afterwards.
  /// </summary>
  public void AfterDeserialize() {
    update_GUID();
  }

  /// <summary>
  /// Only the assignee is taken over. Its timestamp is copied only when the assignee text differs,
  /// so a matching assignee keeps the local t_assigned.
  /// </summary>
  public void fromWebDefaults(vim.SMarker s) {
    if(!string.Equals(assigned, s.assigned)) {
      assigned = s.assigned;
      t_assigned = s.t_assigned;
    }
  }

  /// <summary>
  /// Wraps each stored selection in a new Marker.Selection. Returns null, not an empty list, when
  /// there are no selections.
  /// </summary>
  public System.Collections.Generic.List<Marker.Selection> getSelections() {
    if (selections != null) {
      System.Collections.Generic.List<Marker.Selection> res = new System.Collections.Generic.List<Marker.Selection>(selections.Count);
      foreach (vim.SMarker.Selection s in selections) {
        res.Add(new Marker.Selection(s));
      }
      return res;
    }
    return null;
  }
  /// <summary>
  /// The version is passed to each Marker.Plane it builds. Returns null when sectioncuts is null.
  /// </summary>
  public System.Collections.Generic.List<Marker.Plane> getSectioncuts(int version) {
    if (sectioncuts != null) {
      var res = new System.Collections.Generic.List<Marker.Plane>(sectioncuts.Count);
      foreach (vim.SMarker.Plane p in sectioncuts) {
        res.Add(new Marker.Plane(version, p));
      }
      return res;
    }
    return null;
  }

  /// <summary>
  /// Merges fields from s and returns true if any field changed. When onlyChanges is true, a field
  /// is taken only if s has it set (non-zero, non-empty, non-null, or not DateTime.MinValue); when
  /// it is false, every field is copied, defaults included. Fields such as reporter and title are
  /// gated by their t_* timestamp rather than by the value itself.
  /// </summary>
  public bool from(vim.SMarker s, bool onlyChanges, bool includeUndears, bool includeComments) {
    bool changes = false;
    if (s.id != 0 || !onlyChanges) {
      if (id != s.id) {
        id = s.id;
        changes = true;
      }
    }
    if (!string.IsNullOrEmpty(s.author) || !onlyChanges) {
      if(author != s.author)
      {
        author = s.author;
        changes = true;
      }
    }
    if (!string.IsNullOrEmpty(s.guid) || !onlyChanges) {
      if (guid != s.guid)
      {
        guid = s.guid;
        // The Guid is copied together with the string, so the two forms stay matched without
        // calling update_GUID.
        GUID = s.GUID;
        changes = true;
      }
    }
    if (s.version != 0 || !onlyChanges) {
      if (version != s.version) {
        version = s.version;
        changes = true;
      }
    }
    if (s.created != DateTime.MinValue || !onlyChanges) {
      if (created != s.created) {
        created = s.created;
        changes = true;
      }
    }
    if (s.camera != null || !onlyChanges) {
      if (camera != s.camera) {
        camera = s.camera;
        changes = true;
      }
    }
    if (s.snapshot != null || !onlyChanges) {
      // A null snapshot in s never clears the local one, even when onlyChanges is false. A
      // snapshot with the same original link counts as unchanged.
      if (s.snapshot != null) {
        if (snapshot == null || s.snapshot.links.original != snapshot.links.original) {
          snapshot = s.snapshot;
          changes = true;
        }
      }
    }
    if (s.selections != null || !onlyChanges) {
      // This compares list references, so any separate list instance counts as a change and is
      // rebuilt. Only authoring_tool_id is carried into each new Selection.
      if (selections != s.selections) {
        selections = new System.Collections.Generic.List<Selection>(s.selections.Count);
        foreach (Selection it in s.selections) {
          selections.Add(new vim.SMarker.Selection() {
            authoring_tool_id = it.authoring_tool_id
          });
        }
        changes = true;
      }
    }
    if (s.sectioncuts != null || !onlyChanges) {
      if (sectioncuts != s.sectioncuts) {
        sectioncuts = new System.Collections.Generic.List<Plane>(s.sectioncuts.Count);
        foreach (Plane it in s.sectioncuts) {
          sectioncuts.Add(it);
        }
        changes = true;
      }
    }
    if (s.sheet != null || !onlyChanges) {
      if (sheet != s.sheet) {
        sheet = s.sheet;
        changes = true;
      }
    }
    if (s.clash != null || !onlyChanges) {
      if (clash != s.clash) {
        clash = s.clash;
        changes = true;
      }
    }
    if (s.markups != null || !onlyChanges) {
      if (markups != s.markups) {
        markups = new System.Collections.Generic.List<Markup>(s.markups.Count);
        foreach (Markup mrk in s.markups) {
          markups.Add(mrk);
        }
        t_markups = s.t_markups;
        // The markups comment GUID is copied in both forms together with the markups, so it stays
        // tied to the list it describes.
        markups_comment_GUID = s.markups_comment_GUID;
        markups_comment_guid = s.markups_comment_guid;
        changes = true;
      }
    }
    // Unread state is taken only on request and ignores onlyChanges, so a zero or false value in s
    // is copied too.
    if (includeUndears) {
      if (unread != s.unread || unread_comments != s.unread_comments) {
        unread = s.unread;
        unread_comments = s.unread_comments;
        changes = true;
      }
    }
    if (s.t_reporter != DateTime.MinValue || !onlyChanges)
    {
      if(!string.Equals(reporter,s.reporter) || t_reporter != s.t_reporter)
      {
        reporter = s.reporter;
        t_reporter = s.t_reporter;
        changes = true;
      }
    }
    // Lines, watchers and tags are replaced only when their timestamp differs. Their contents are
    // not compared, so the same timestamp with different items leaves the local list unchanged.
    if (s.t_lines != DateTime.MinValue || !onlyChanges) {
      if (t_lines != s.t_lines) {
        lines = s.lines;
        t_lines = s.t_lines;
        changes = true;
      }
    }
    if (s.t_title != DateTime.MinValue || !onlyChanges) {
      if (title != s.title || t_title != s.t_title) {
        title = s.title;
        t_title = s.t_title;
        changes = true;
      }
    }
    if (s.t_status != DateTime.MinValue || !onlyChanges) {
      if (status != s.status || t_status != s.t_status) {
        status = s.status;
        t_status = s.t_status;
        changes = true;
      }
    }
    if (s.t_assigned != DateTime.MinValue || !onlyChanges) {
      if (assigned != s.assigned || t_assigned != s.t_assigned) {
        assigned = s.assigned;
        t_assigned = s.t_assigned;
        changes = true;
      }
    }
    if (s.t_watchers != DateTime.MinValue || !onlyChanges) {
      if (t_watchers != s.t_watchers) {
        watchers = s.watchers;
        t_watchers = s.t_watchers;
        changes = true;
      }
    }
    if (s.t_visibility != DateTime.MinValue || !onlyChanges) {
      if (visibility != s.visibility || t_visibility != s.t_visibility) {
        visibility = s.visibility;
        t_visibility = s.t_visibility;
        changes = true;
      }
    }
    if (s.t_tags != DateTime.MinValue || !onlyChanges) {
      if (t_tags != s.t_tags) {
        tags = s.tags;
        t_tags = s.t_tags;
        changes = true;
      }
    }
    if (s.t_deadline != DateTime.MinValue || !onlyChanges) {
      if (deadline != s.deadline || t_deadline != s.t_deadline) {
        deadline = s.deadline;
        t_deadline = s.t_deadline;
        changes = true;
      }
    }
    // Comments are replaced by reference, and this never sets changes to true.
    if (includeComments) {
      if (s.comments != null || !onlyChanges) {
        comments = s.comments;
      }
    }
    if (s.last_changes  != DateTime.MinValue || !onlyChanges) {
      if (last_changes != s.last_changes) {
        last_changes = s.last_changes;
        changes = true;
      }
    }
    if (s.last_order_comments != 0 || !onlyChanges) {
      if (last_order_comments != s.last_order_comments) {
        last_order_comments = s.last_order_comments;
        changes = true;
      }
    }
    return changes;
  }
  /// <summary>
  /// Removes the comment and reinserts it before the first comment with a larger id or an id of 0,
  /// so id-0 comments stay after the numbered ones. Example: [2,7,0,5] with index 3 gives [2,7,0],
  /// then 5 goes in before 7, giving [2,5,7,0].
  /// </summary>
  private void reorderComment(int indx) {
    Comment it = comments[indx];
    comments.RemoveAt(indx);
    for(var i = 0; i < comments.Count; i++) {
      Comment c = comments[i];
      if(it.id < c.id || c.id == 0) {
        comments.Insert(i, it);
        return;
      }
    }
    comments.Add(it);
  }
  /// <summary>
  /// Comments with id 0 or less are never moved. For an item past the front, only its left
  /// neighbour is checked; the first item is checked only against the next one.
  /// </summary>
  private void checkOrderComment(int indx) {
    Comment cmt = comments[indx];
    if(cmt.id <= 0)return;
    if(indx > 0) {
      Comment prev = comments[indx-1];
      if(prev.id == 0 || prev.id > cmt.id) {
        reorderComment(indx);
        return;
      }
    } else {
      if (indx < comments.Count-1) {
        Comment next = comments[indx+1];
        if(next.id != 0 && next.id < cmt.id) {
          reorderComment(indx);
          return;
        }
      }
    }
  }
  /// <summary>
  /// Returns how many comments were newly added. A comment whose GUID is already present is merged
  /// into the existing object through its from method.
  /// </summary>
  public int insertComments(System.Collections.Generic.List<Comment> scomments) {
    int count = 0;
    if (comments == null) {
      comments = new System.Collections.Generic.List<Comment>();
    }
    foreach (vim.SMarker.Comment it in scomments)
    {
      Comment present = null;
      int i;
      for (i = 0; i < comments.Count; i++)
      {
        var c = comments[i];
        if (c.GUID == it.GUID) {
          present = c;
          break;
        }
      }
      if (present == null)
      {
        comments.Add(it);
        count++;
      } else
      {
        present.from(it);
      }
      // If no match was found, the loop has left i equal to the old count, which after Add is the
      // index of the appended comment. If a match was found, i is the index of that match.
      checkOrderComment(i);
    }
    return count;
  }

  /// <summary>
  /// Returns the first comment with a matching GUID, or null when there are no comments or none
  /// match.
  /// </summary>
  public Comment getComment(Guid GUID) {
    if(comments != null) {
      foreach (Comment it in comments) {
        if (it.GUID == GUID) return it;
      }
    }
    return null;
  }

  /// <summary>
  /// Each requested comment is matched by GUID, and only the first match is removed. GUIDs that are
  /// not found are ignored.
  /// </summary>
  protected internal void removeComments(System.Collections.Generic.List<Comment> _comments) {
      foreach (Comment r_it in _comments)
      {
          Comment it = null;
          foreach (Comment i_it in comments) {
            if (i_it.GUID == r_it.GUID) {
              it = i_it;
              break;
            }
          }
          if(it != null) {
            comments.Remove(it);
          }
      }
  }

  /// <summary>
  /// Checks the access rules in order: a marker visible to All when public viewing is enabled, a
  /// marker with no author, the current user being the assignee, then the current user being among
  /// the watchers. Anything else returns false.
  /// </summary>
  public bool isAvailable(bool IsEnableViewPublic) {
    bool res = false;
    if(visibility == VisibilityEnum.All) {
      if(IsEnableViewPublic)
        return true;
    }
    if (string.IsNullOrEmpty(author)) //public marker
    {
      return true;
    }
    var email = UserInfo.CurrentUserEMail;
    if (string.Equals(assigned, email))
      return true;

    if (watchers != null)
      foreach (string watch in watchers)
        if (string.Equals(watch, email)) return true;

    return res;
  }
  /// <summary>
  /// Changes the camera and sheet objects in place and replaces the sectioncuts list. Nothing
  /// records that the conversion has happened, so calling this twice applies the transform twice.
  /// Returns this so calls can be chained.
  /// </summary>
  public SMarker ToLocal()
  {
        if (camera != null)
        {
            camera.position = Marker.api.PointToLocal(camera.position);
            camera.forward = Marker.api.VectorToLocal(camera.forward);
            camera.up = Marker.api.VectorToLocal(camera.up);
        }
        if (sheet != null)
        {
            sheet.position3d = Marker.api.PointToLocal(sheet.position3d);
        }
        if (sectioncuts != null)
        {
            var res = new System.Collections.Generic.List<Plane>(sectioncuts.Count);
            foreach (vim.SMarker.Plane it in sectioncuts)
            {
                res.Add(Marker.api.PlaneToLocal(it));
            }
            sectioncuts = res;
        }
        return this;
  }
  /// <summary>
  /// The inverse of ToLocal. It has the same in-place effects and the same risk of converting
  /// twice.
  /// </summary>
  public SMarker ToWorld()
  {
        if (camera != null)
        {
            camera.position = Marker.api.PointToWorld(camera.position);
            camera.forward = Marker.api.VectorToWorld(camera.forward);
            camera.up = Marker.api.VectorToWorld(camera.up);
        }
        if (sheet != null)
        {
            sheet.position3d = Marker.api.PointToWorld(sheet.position3d);
        }
        if (sectioncuts != null)
        {
            var res = new System.Collections.Generic.List<Plane>(sectioncuts.Count);
            foreach (vim.SMarker.Plane it in sectioncuts)
            {
                res.Add(Marker.api.PlaneToWorld(it));
            }
            sectioncuts = res;
        }
        return this;
    }
    
    /// <summary>
    /// Creates a new SMarker and fills it from the stream.
    /// </summary>
    public static SMarker Deserialize(Stream stream) {
        var instance = new SMarker();
  		    Deserialize(stream, instance);
  		    return instance;
  	}

  	public static SMarker DeserializeLengthDelimited(Stream stream) {
        SMarker instance = new SMarker();
  		    DeserializeLengthDelimited(stream, instance);
  		    return instance;
  	}

  	public static SMarker DeserializeLength(Stream stream, int length) {
        SMarker instance = new SMarker();
  		    DeserializeLength(stream, length, instance);
  		    return instance;
  	}

  	/// <summary>
  	/// The MemoryStream over the buffer is disposed once reading finishes.
  	/// </summary>
  	public static SMarker Deserialize(byte[] buffer) {
        SMarker instance = new SMarker();
  		    using (var stream = new MemoryStream(buffer))
  			      Deserialize(stream, instance);
        return instance;
  	}

  	/// <summary>
  	/// Fills the given instance instead of a new one, then returns that same instance.
  	/// </summary>
  	public static SMarker Deserialize(byte[] buffer, SMarker instance) {
  		    using (var stream = new MemoryStream(buffer))
  			      Deserialize(stream, instance);
        return instance;
  	}
} // end class SMarker
} // end namespace vim
