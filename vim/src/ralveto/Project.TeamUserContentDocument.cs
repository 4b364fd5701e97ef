/*
 * Models a project's team members and the content and document records of a project, which are
 * read and written through the project's SQLite connection and its local folder. TeamUser is
 * filled from server JSON in either of two shapes, from an SProjectTeamUser, or by copy, and it
 * can be written back into an SProjectTeamUser. Content and its single-slot subclass ItemContent
 * build relative paths from an optional folder prefix, a branch folder and a file name, resolve
 * them under the project folder, and round-trip their state through a db.Responce. Document and
 * DocumentPart keep a path, tags and description as serialized bytes and compare those bytes with
 * the last loaded or saved ones to detect edits. SaveChanges then writes the edit as content of
 * the current revision and moves the baseline, while revision queries and removals run inside the
 * project's transaction helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using amazon.lib;

namespace ralveto
{
    public partial class Project:IEnumerable, IDisposable, IEnumerable<ProjectEntry>
    {
        /// <summary>
        /// Holds one project team member. Every property has a private setter, so after
        /// construction an instance changes only through set().
        /// </summary>
        public class TeamUser
        {
            /// <summary>Values of AccessLevel (the server's project access levels).</summary>
            public enum AccessLevelEnum { Collaborator = 1, Owner = 4 }

            /// <summary>
            /// Only EMail is stored, as given and without the lower-casing the JSON path applies.
            /// UserId and MemberId keep their default 0, so IsValid returns true for a user made
            /// this way.
            /// </summary>
            public TeamUser(string EMail)
            {
                this.EMail = EMail;
            }
            /// <summary>
            /// Copies all fields through set(), including Role, AccessRoleId and Suspended.
            /// </summary>
            public TeamUser(TeamUser u)
            {
                set(u);
            }
            /// <summary>
            /// Copies the SProjectTeamUser fields one to one. Role and AccessRoleId are not
            /// assigned and keep their defaults, so InProjectTeam is false for a user built this
            /// way.
            /// </summary>
            public TeamUser(vim.SProjectTeamUser u)
            {
                AvatarUrl = u.avatar;
                FirstName = u.firstname;
                LastName = u.lastname;
                UserId = u.id;
                EMail = u.email;
                AccessLevel = u.accesslevel;
                Invited = u.invited;
                MemberId = u.member_id;
                Suspended = u.suspended;
            }
            /// <summary>
            /// Accepts two shapes: a member record with a nested "user" object, or a flat user
            /// record. UserId and MemberId stay -1 when absent, which IsValid relies on.
            /// </summary>
            public TeamUser(LitJson.JsonData data)
            {
                UserId = -1;
                MemberId = -1;
                // With null data the object keeps only the -1 ids, so IsValid returns false for
                // it.
                if(data != null)
                {
                    String value;
                    int valueInt;
                    bool valueBool;
                    LitJson.JsonData user;
                    // A "user" key selects the nested member shape. The user's own fields go
                    // through ParseUserData, while id, role, access and accessRole are read from
                    // the outer member record.
                    if (data.TryGetValue("user", out user))
                    {
                        ParseUserData(user);
                        // In this shape the outer id is the membership id; the user id comes from
                        // the nested object.
                        if (data.TryGetValue("id", out valueInt))
                            MemberId = valueInt;
                        if (data.TryGetValue("role", out valueInt))
                        {
                            // Role values above img_painter are mapped to nans, so an unknown role
                            // from the server never casts to an undefined enum value.
                            if (valueInt > (int)vim.UserInfo.UserRole.img_painter)
                                valueInt = (int)vim.UserInfo.UserRole.nans;
                            Role = (vim.UserInfo.UserRole)valueInt;
                        }
                        // The nested shape reads the access level from "access", whereas the flat
                        // shape reads "accesslevel".
                        if (data.TryGetValue("access", out valueInt))
                            AccessLevel = valueInt;
                        LitJson.JsonData accessRole;
                        // AccessRoleId is set only when the member has an accessRole object that
                        // carries an id, and InProjectTeam depends on that value being non-zero.
                        if( data.TryGetValue("accessRole", out accessRole))
                            if(accessRole.TryGetValue("id", out valueInt))
                                AccessRoleId = valueInt;
                    } else
                    {
                        // Pointing user at data makes the later user.TryGetValue reads look up the
                        // same flat record.
                        user = data;
                        if (data.TryGetValue("avatar", out value))
                            AvatarUrl = value;
                        if (data.TryGetValue("firstname", out value))
                            FirstName = value;
                        if (data.TryGetValue("lastname", out value))
                            LastName = value;
                        if (data.TryGetValue("id", out valueInt))
                            UserId = valueInt;
                        if (data.TryGetValue("member_id", out valueInt))
                            MemberId = valueInt;
                        // E-mail is lower-cased on parse so later string comparisons do not depend
                        // on case.
                        if (data.TryGetValue("email", out value))
                            EMail = value.ToLowerInvariant();
                        if (user.TryGetValue("accesslevel", out valueInt))
                            AccessLevel = valueInt;
                        // In the flat shape Invited comes straight from "invited", while the
                        // nested shape derives it from "activated".
                        if (user.TryGetValue("invited", out valueBool))
                            Invited = valueBool;
                    }
                }
            }
            public string AvatarUrl { get; private set; }
            public string FirstName { get; private set; }
            public string LastName { get; private set; }
            public int UserId { get; private set; }
            public int MemberId { get; private set; }
            public string EMail { get; private set; }
            /// <summary>
            /// Joins only the non-empty parts. Example: FirstName "Ann", LastName empty gives
            /// "Ann"; both empty gives an empty string.
            /// </summary>
            public string FullName { get{ return (String.IsNullOrEmpty(FirstName) && String.IsNullOrEmpty(LastName)) ? String.Empty : (String.IsNullOrEmpty(FirstName) ? LastName : (String.IsNullOrEmpty(LastName) ? FirstName : FirstName + " " + LastName));}}
            public int AccessLevel { get; private set; }
            public bool Invited { get; private set; }
            public bool Pending { get { return Invited; } }
            public bool Suspended { get; private set; }
            public vim.UserInfo.UserRole Role { get; private set; }
            public int AccessRoleId { get; private set; }
            /// <summary>
            /// Only access level 4 (Owner) counts. A collaborator at 1, or any other number, is not
            /// an owner.
            /// </summary>
            public bool IsOwner {get{return AccessLevel == (int)AccessLevelEnum.Owner;}}
            /// <summary>
            /// AccessRoleId is 0 when no accessRole id was parsed, and such a user counts as
            /// outside the project team.
            /// </summary>
            public bool InProjectTeam {get{return AccessRoleId != 0;}}


            /// <summary>
            /// A user counts as valid only with a known id and an accepted invitation.
            /// </summary>
            public bool IsValid()
            {
                // Example: a flat JSON user with id 7 and invited false gives true. The same user
                // with invited true, or a record without an id, gives false.
                return UserId != -1 && Invited == false;
            }
            /// <summary>
            /// Writes the fields into the given object and returns that object, so the call can be
            /// chained. Suspended, Role and AccessRoleId are not written.
            /// </summary>
            public vim.SProjectTeamUser to(vim.SProjectTeamUser u)
            {
                u.avatar = AvatarUrl;
                u.firstname = FirstName;
                u.lastname = LastName;
                u.id = UserId;
                u.email = EMail;
                u.accesslevel = AccessLevel;
                u.invited = Invited;
                u.member_id = MemberId;
                return u;
            }
            /// <summary>
            /// Copies every property, including the three that to() leaves out, so the result is a
            /// full copy.
            /// </summary>
            public void set(TeamUser u)
            {
                AvatarUrl = u.AvatarUrl;
                FirstName = u.FirstName;
                LastName = u.LastName;
                UserId = u.UserId;
                EMail = u.EMail;
                AccessLevel = u.AccessLevel;
                Invited = u.Invited;
                MemberId = u.MemberId;
                Suspended = u.Suspended;
                Role = u.Role;
                AccessRoleId = u.AccessRoleId;
            }
            /// <summary>
            /// Reads the nested user object. Each field is assigned only when its key is present,
            /// so a missing key leaves the earlier value, such as the -1 UserId, in place.
            /// </summary>
            private void ParseUserData(LitJson.JsonData data)
            {
                String value;
                int valueInt;
                if (data.TryGetValue("id", out valueInt))
                    UserId = valueInt;
                if (data.TryGetValue("email", out value))
                    EMail = value.ToLowerInvariant();
                if (data.TryGetValue("firstname", out value))
                    FirstName = value;
                if (data.TryGetValue("lastname", out value))
                    LastName = value;
                if (data.TryGetValue("avatar", out value))
                    AvatarUrl = value;
                bool flag;
                // "activated" false means the user has only been invited, so Invited is its
                // inverse.
                if (data.TryGetValue("activated", out flag))
                    Invited = !flag;
                if (data.TryGetValue("frozen", out flag))
                    Suspended = flag;
            }
            /// <summary>
            /// Compares every field except Suspended. GetHashCode stays reference-based, so two
            /// equal users can still hash differently in a dictionary or set.
            /// </summary>
            public override bool Equals(object obj)
            {
                // Checking the reference first lets a comparison of an instance with itself skip
                // the field-by-field checks.
                if (Object.ReferenceEquals(obj, this))
                    return true;

                // The as cast yields null both for a null argument and for another type, and both
                // compare unequal.
                TeamUser other = obj as TeamUser;
                if (other == null)
                    return false;
                // The static String.Equals treats two nulls as equal, so string fields left unset
                // on both sides still match.
                if(!String.Equals(AvatarUrl, other.AvatarUrl))
                    return false;
                if(!String.Equals(FirstName, other.FirstName))
                    return false;
                if(!String.Equals(LastName, other.LastName))
                    return false;
                if(!String.Equals(EMail, other.EMail))
                    return false;
                if(UserId != other.UserId)
                    return false;
                if(AccessLevel != other.AccessLevel)
                    return false;
                if(Invited != other.Invited)
                    return false;
                if(MemberId != other.MemberId)
                    return false;
                if(Role != other.Role)
                    return false;
                if(AccessRoleId != other.AccessRoleId)
                    return false;
                return true;
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        #region "Content"

        public abstract partial class Content:IContent
        {
            /// <summary>
            /// Binds the content to its project, whose folder is the root of every full local path.
            /// </summary>
            public Content(Project project)
            {
                this.project = project;
            }
            public Project project { get; protected set; }
            /// <summary>
            /// revision_id, content_id, branch_folder and isPart are the values that the responce
            /// property carries to and from a db.Responce.
            /// </summary>
            public int revision_id { get; set; }
            public int content_id { get; protected set; }
            public bool isPart { get; protected set; }

            /// <summary>
            /// Folder of the branch this content belongs to. localPath applies it only when the
            /// caller passes no branch folder.
            /// </summary>
            protected String branch_folder;

            /// <summary>
            /// Maps a subtype to its relative path. The base has none and returns null, which makes
            /// each path method below return null and IsLocalExist return false.
            /// </summary>
            protected virtual String commonPath(ContentSubtype subtype) { return null; }
            /// <summary>
            /// An explicit branchFolder takes precedence over the stored branch_folder; with
            /// neither, the path is used relative to the project folder.
            /// </summary>
            protected virtual String localPath(String path, String branchFolder = null)
            {
                if (String.IsNullOrEmpty(path))
                    return null;
                // An empty branchFolder is not null, so it still overrides the stored
                // branch_folder, and Path.Combine with an empty first part returns path unchanged.
                // Example: with branch_folder "b1" and path "a.dat", a null argument gives b1
                // joined with a.dat, while an empty argument gives a.dat alone; both then go
                // through PathNormalise.
                if (branchFolder != null)
                    path = Path.Combine(branchFolder, path);
                else
                    if(!String.IsNullOrEmpty(branch_folder))
                        path = Path.Combine(branch_folder, path);
                return Utils.PathNormalise(path);
            }
            protected virtual String fullLocalPath(String localPath)
            {
                if (String.IsNullOrEmpty(localPath))
                    return null;
                // Path.Combine returns localPath unchanged when it is already rooted, so only
                // relative paths end up under the project folder.
                return Path.Combine(project.Prj4_FolderPath(), localPath);
            }
            protected virtual bool isLocalExist(String fullLocalPath)
            {
                if (String.IsNullOrEmpty(fullLocalPath))
                    return false;
                // File.Exists returns false instead of throwing when the path cannot be checked.
                return File.Exists(fullLocalPath);
            }
            protected virtual Stream getStream(String fullLocalPath)
            {
                if (String.IsNullOrEmpty(fullLocalPath))
                    return null;
                // FileMode.Open throws if the file is missing. The caller owns the returned stream
                // and must dispose it, and FileShare.Read lets other readers open the file at the
                // same time.
                return new FileStream(fullLocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }

            /// <summary>
            /// The relative path for a subtype: commonPath supplies the name and localPath adds the
            /// branch folder.
            /// </summary>
            public virtual String LocalPath(ContentSubtype subtype, String branchFolder = null)
            {
                return localPath(commonPath(subtype), branchFolder);
            }
            /// <summary>
            /// Chains LocalPath into fullLocalPath, so a null relative path stays null instead of
            /// being combined with the project folder.
            /// </summary>
            public virtual String FullLocalPath(ContentSubtype subtype, String branchFolder = null)
            {
                return fullLocalPath(LocalPath(subtype, branchFolder));
            }
            /// <summary>
            /// The cloud path is the subtype's common path without any branch folder or project
            /// folder.
            /// </summary>
            public virtual String CloudPath(ContentSubtype subtype)
            {
                return commonPath(subtype);
            }
            public virtual bool IsLocalExist(ContentSubtype subtype, String branchFolder = null)
            {
                return isLocalExist(FullLocalPath(subtype, branchFolder));
            }
            public virtual Stream GetStream(ContentSubtype subtype, String branchFolder = null)
            {
                return getStream(FullLocalPath(subtype, branchFolder));
            }
            #region INDX

            /// <summary>
            /// NumElems marks "no subtype at this index", and every ByIndex method turns it into
            /// null or false.
            /// </summary>
            protected virtual ContentSubtype contentSubtypeByIndx(Int32 indx) { return ContentSubtype.NumElems; }
            public virtual Int32 GetIndexBySubtype(ContentSubtype subtype)
            {
                // Linear scan over the indexes 0 to Pathes()-1 that returns the first index whose
                // subtype matches, or -1. With the base Pathes of 0 the result is always -1.
                Int32 count = Pathes();
                for (Int32 i = 0; i < count; ++i)
                {
                    if (subtype == contentSubtypeByIndx(i))
                        return i;
                }
                return -1;
            }

            /// <summary>
            /// Number of file slots this content has. The index-based methods and Delete loop over
            /// 0 to Pathes()-1.
            /// </summary>
            public virtual int Pathes() { return 0; }
            public virtual String LocalPathByIndex(Int32 indx, String branchFolder = null)
            {
                ContentSubtype subtype = contentSubtypeByIndx(indx);
                if (subtype == ContentSubtype.NumElems)
                    return null;
                return LocalPath(subtype, branchFolder);
            }
            public virtual String FullLocalPathByIndex(Int32 indx, String branchFolder = null)
            {
                ContentSubtype subtype = contentSubtypeByIndx(indx);
                if (subtype == ContentSubtype.NumElems)
                    return null;
                return FullLocalPath(subtype, branchFolder);
            }
            public virtual bool IsLocalExistByIndex(Int32 indx, String branchFolder = null)
            {
                ContentSubtype subtype = contentSubtypeByIndx(indx);
                if (subtype == ContentSubtype.NumElems)
                    return false;
                return IsLocalExist(subtype, branchFolder);
            }
            public virtual Stream GetStreamByIndex(Int32 indx, String branchFolder = null)
            {
                ContentSubtype subtype = contentSubtypeByIndx(indx);
                if (subtype == ContentSubtype.NumElems)
                    return null;
                return GetStream(subtype, branchFolder);
            }
            public virtual String CloudPathByIndex(Int32 indx)
            {
                ContentSubtype subtype = contentSubtypeByIndx(indx);
                if (subtype == ContentSubtype.NumElems)
                    return null;
                return CloudPath(subtype);
            }

            /// <summary>
            /// The base keeps no location for any index. ItemContent overrides both methods to hold
            /// its single location at index 0.
            /// </summary>
            public virtual vim.ItemLocation GetLocation(Int32 indx) { return null; }
            public virtual bool UpdateLocation(Int32 indx, vim.ItemLocation location) { return false; }

            /// <summary>
            /// The base never reports a slot as empty, so Delete tries every index.
            /// </summary>
            public virtual bool IsEmpty(Int32 indx) { return false; }

            /// <summary>
            /// The base never matches; ItemContent overrides this to compare deserialized
            /// locations.
            /// </summary>
            public virtual bool IsLocalEquals(Byte[] otherLocation) { return false; }
            #endregion
            /// <summary>
            /// Removes each non-empty local file in turn. A failure on one file is logged and does
            /// not stop the rest.
            /// </summary>
            public virtual void Delete(String branchFolder = null)
            {
                Int32 count = Pathes();
                for (Int32 i = 0; i < count; ++i)
                {
                    if (IsEmpty(i))
                        continue;
                    try
                    {
                        // File.Delete does not throw when the file is already gone. Other
                        // failures, such as a locked file or a null path, land in the catch.
                        File.Delete(FullLocalPathByIndex(i, branchFolder));
                    }
                    catch (System.Exception e)
                    {
                        Log.Write(e.ToString());
                    }
                }
            }


            /// <summary>
            /// The getter builds a fresh Responce on each call and the setter copies the same four
            /// fields back, so a get followed by a set round-trips them.
            /// </summary>
            public virtual db.Responce responce
            {
                get
                {
                    db.Responce resp = new db.Responce();
                    resp.project_revision_id = revision_id;
                    resp.content_id = content_id;
                    resp.branch_folder = branch_folder;
                    resp.isPart = isPart;
                    return resp;
                }
                set
                {
                    // revision_id travels as project_revision_id in the response.
                    revision_id = value.project_revision_id;
                    content_id = value.content_id;
                    branch_folder = value.branch_folder;
                    isPart = value.isPart;
                }
            }
        }
        /// <summary>
        /// Groups one item's cloud path, local path and location in public fields.
        /// </summary>
        public class RequestContentItem
        {
            public String cloudPath;
            public String localPath;
            public vim.ItemLocation location;
        }
        /// <summary>
        /// Content with exactly one file slot, index 0, whose file name comes from its
        /// ItemLocation.
        /// </summary>
        public class ItemContent:Content
        {
            /// <summary>
            /// The current location stays null until a responce with location bytes or
            /// UpdateLocation sets it.
            /// </summary>
            private vim.ItemLocation location;
            /// <summary>
            /// Extra folder placed between the branch folder and the file name.
            /// </summary>
            private String folder_prefix;
            /// <summary>
            /// Chains to the other constructor first, so folder_prefix is set before the responce
            /// restores the ids, the branch folder and the location.
            /// </summary>
            public ItemContent(Project project, db.Responce responce, String folder_prefix = null):this(project, folder_prefix)
            {
                this.responce = responce;
            }
            public ItemContent(Project project, String folder_prefix = null):base(project)
            {
                this.folder_prefix = folder_prefix;
            }
            public override int Pathes() { return 1; }
            public override bool IsEmpty(int indx)
            {
                // Only index 0 exists; any other index counts as empty.
                return indx != 0 ? true : (location == null || String.IsNullOrEmpty(location.file_name));
            }
            protected override String localPath(String path, String branchFolder = null)
            {
                if (path == null)
                    return null;
                // Example: with prefix "items", file "x.bin" and branch folder "b1", the prefix is
                // joined first to give items/x.bin, and base.localPath then puts b1 in front of
                // it.
                string real_path = path;
                if (! String.IsNullOrEmpty(folder_prefix))
                    real_path = Path.Combine(folder_prefix, path);
                return base.localPath(real_path, branchFolder);
            }

            public override String LocalPathByIndex(Int32 indx, String branchFolder = null)
            {
                if (indx != 0)
                    return null;
                // Reads location.file_name directly instead of going through contentSubtypeByIndx,
                // whose base returns NumElems and would make every lookup null.
                return localPath(location.file_name, branchFolder);
            }
            /// <summary>
            /// These overrides chain through LocalPathByIndex, so the prefix and branch rules
            /// apply. Any index other than 0 yields null, or false for the existence check.
            /// </summary>
            public override String FullLocalPathByIndex(Int32 indx, String branchFolder = null)
            {
                return fullLocalPath(LocalPathByIndex(indx, branchFolder));
            }
            public override bool IsLocalExistByIndex(Int32 indx, String branchFolder = null)
            {
                return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
            }
            public override Stream GetStreamByIndex(Int32 indx, String branchFolder = null)
            {
                return getStream(FullLocalPathByIndex(indx, branchFolder));
            }

            /// <summary>
            /// Cloud path equals the local path without a branch folder but with the folder prefix.
            /// </summary>
            public override String CloudPathByIndex(Int32 indx)
            {
                return LocalPathByIndex(indx, String.Empty);
            }

            public override vim.ItemLocation GetLocation(Int32 indx)
            {
                // Index 0 is the only slot; every other index has no location.
                return indx == 0 ? location : null;
            }

            /// <summary>
            /// Stores the new location, then commits it to the content row. The in-memory location
            /// stays changed even if the commit fails.
            /// </summary>
            public override bool UpdateLocation(Int32 indx, vim.ItemLocation location)
            {
                if (indx != 0)
                    return false;
                // The location must be stored before the commit, because updateContentLocation
                // reads it back through the responce getter to build the bytes it writes.
                this.location = location;
                return project.try_transaction_commit(updateContentLocation).IsOk;
            }
            private ResultInfo updateContentLocation(SQLite.SQLiteConnection dbc)
            {
                db.Responce res = responce;
                // Loads the content row by content_id, and First expects that row to exist. Only
                // the location column is changed afterwards.
                var content = dbc.Table<db.Content>().Where(row => row.id == content_id).First();
                content.location = res.location;
                dbc.Update(content);
                return ResultInfo.Ok;
            }

            /// <summary>
            /// Bytes that fail to deserialize count as not equal; null bytes compare against a null
            /// location.
            /// </summary>
            public override bool IsLocalEquals(Byte[] otherLocation)
            {
                vim.ItemLocation otherItemLocation = null;
                if (otherLocation != null)
                {
                    try
                    {
                        otherItemLocation = vim.ItemLocation.Deserialize(otherLocation);
                    }
                    catch(System.Exception e)
                    {
                        Log.Write(e.ToString());
                        return false;
                    }
                }
                return vim.ItemLocation.IsLocalEquals(this.location, otherItemLocation);
            }

            /// <summary>
            /// Location bytes are added only when a location is set, so a responce without one
            /// leaves the stored location null.
            /// </summary>
            public override db.Responce responce
            {
                get
                {
                    db.Responce resp = base.responce;
                    if (location != null)
                        resp.location = vim.ItemLocation.SerializeToBytes(location);
                    return resp;
                }
                set 
                {
                    base.responce = value;
                    if (value.location != null)
                        location = vim.ItemLocation.Deserialize(value.location);
                }
            }
        }
        #endregion
        #region "Document"
        public abstract class Document:IDocument
        {
            public Document(Project project)
            {
                this.project = project;
            }
            public Project project { get; private set; }
            /// <summary>
            /// id is the document's row id. It becomes document_id in new content rows and
            /// identifies the document to removeDocument.
            /// </summary>
            public int id { get; protected set; }
            /// <summary>
            /// uuid is carried only inside responce. UUID exposes external_uuid, and DocumentPart
            /// switches it to the part's own id.
            /// </summary>
            protected String uuid { get; set; }
            public String external_uuid { get; protected set; }
            public virtual String UUID { get { return external_uuid; } }
            public virtual bool IsPart { get; protected set; }
            public virtual String author { get; protected set; }
            public virtual DateTime created { get; protected set; }

            public bool removed { get; set; }
            /// <summary>
            /// A null path means there is no path location, so responce then writes no location
            /// bytes.
            /// </summary>
            public List<String> path { get; protected set; }
            public List<String> tags { get; set; }
            public vim.ObjectDescripData desc { get; set; }

            /// <summary>
            /// Bytes last loaded or saved, kept as the baseline that IsChanged and SaveChanges
            /// compare against.
            /// </summary>
            protected byte[] path_location_origin { get; set; }

            /// <summary>
            /// Revision id of the content the path was last loaded from or saved to;
            /// getContentRevisionIds reports it.
            /// </summary>
            protected int path_revision_id { get; set; }

            /// <summary>
            /// Base documents expose no body; overrides return their own content.
            /// </summary>
            public virtual IContent Body { get { return null; } }

            public virtual bool Remove()
            {
                return project.removeDocument(id, this);
            }
            /// <summary>
            /// Copy-on-write per revision: if the latest content row already belongs to the current
            /// revision it is updated in place, otherwise a new row with a fresh uuid is inserted
            /// for the current revision, keeping older revisions intact. Nothing is written while
            /// the current revision is the main one.
            /// </summary>
            protected bool saveChangesDocumentContent(db.DocumentContentType content_type, db.Responce res)
            {
                // Returning before the transaction opens means nothing is written, so SaveChanges
                // then leaves the baseline as it was.
                if (project.Prj4_currentProjectRevIsMain())
                    return false;
                return project.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                {
                    // The latest content row for this document and type is queried inside the
                    // transaction, and its sub_type is reused when a new row is inserted.
                    db.Responce resp = project.queryDocumentContent(id, content_type);
                    if (resp.project_revision_id == project.currentProjectRev.id)
                    {
                        var doc_row = dbc.Table<db.DocumentContent>().Where(row => row.id == resp.content_id).First();
                        doc_row.location = res.location;
                        dbc.Update(doc_row);
                    }
                    else
                    {
                        // Guid format "N" gives 32 hex digits without hyphens.
                        db.DocumentContent doc_cont = new db.DocumentContent() {
                            uuid = Guid.NewGuid().ToString("N"),
                                type = content_type,
                                sub_type = resp.sub_type,
                                document_id = id,
                                project_revision_id = project.currentProjectRev.id,
                                location = res.location
                        };
                        dbc.Insert(doc_cont);
                    }
                    return ResultInfo.Ok;
                }).IsOk;
            }



            /// <summary>
            /// Returns false both when nothing changed and when the write fails. The origin bytes
            /// and path_revision_id move forward only after a successful commit, so a failed save
            /// still reports IsChanged afterwards.
            /// </summary>
            public virtual bool SaveChanges()
            {
                db.Responce res = responce;
                if (Utils.IsEquals(path_location_origin, res.location))
                    return false;
                bool ret = saveChangesDocumentContent(db.DocumentContentType.path, res);
                if (ret)
                {
                    path_location_origin = res.location;
                    path_revision_id = project.currentProjectRev.id;
                    // The cache is told about the Path change only after the baseline has moved.
                    project.documentsCacheChange(UUID, this, DocumentChange.Field.Path, true);
                }
                return ret;
            }

            /// <summary>
            /// Rebuilds the bytes through responce on each call, so any edit to path, tags or desc
            /// since the last load or save shows up here.
            /// </summary>
            public virtual bool IsChanged()
            {
                db.Responce res = responce;
                return !Utils.IsEquals(path_location_origin, res.location);
            }

            /// <summary>
            /// The base reports only the path's revision; subclasses can add ids of other content
            /// they hold, and Revision then weighs those too.
            /// </summary>
            protected virtual List<int> getContentRevisionIds() 
            {
                List<int> res = new List<int>();
                res.Add(path_revision_id);
                return res;
            }
            public List<int> GetContentRevisionIds()
            {
                return getContentRevisionIds();
            }

            /// <summary>
            /// Picks the newest revision among the content revision ids: highest number wins, and
            /// on equal numbers a non-trunk revision replaces a trunk one. Example: ids map to
            /// (number 5, trunk) and (number 5, viewer), so the viewer revision is returned.
            /// Returns null when the list is empty.
            /// </summary>
            public db.ProjectRev Revision()
            {
                List<int> lst = getContentRevisionIds();
                db.ProjectRev max = null;

                // max is captured by the lambda, so the value chosen inside the transaction helper
                // is still available after it returns.
                project.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                    {
                        foreach (int id in lst)
                        {
                            var res = dbc.Table<db.ProjectRev>().Where(row => row.id == id).First();
                            // Tie rule traced: ids in the order (5, viewer) then (5, trunk) keep
                            // the viewer revision, and two non-trunk revisions with the same
                            // number leave the later one in the list.
                            if (max == null)
                                max = res;
                            else
                                if (res.number > max.number)
                                    max = res;
                                else if (res.number == max.number)
                                    if (res.branch_type != db.ProjectBranchType.trunk)
                                        max = res;
                        }
                        return ResultInfo.Ok;
                    });
                return max;
            }

            /// <summary>
            /// Lists every distinct revision that has content for this document, up to and
            /// including the current revision's number. Rows from any branch at those numbers are
            /// included.
            /// </summary>
            public virtual List<db.ProjectRev> Revisions() 
            {
                List<db.ProjectRev> lst = new List<db.ProjectRev>();
                project.try_transaction_rollback(delegate(SQLite.SQLiteConnection dbc)
                {
                    db.ProjectRev cur_rev = project.currentProjectRev;
                    // The ? parameters bind in order, first the current revision's number and then
                    // this document's id. DISTINCT collapses several content rows of one revision
                    // into one result, and the aliases map columns onto ProjectRev properties.
                    // There is no ORDER BY, so the list follows the order SQLite returns.
                    var resp = dbc.Query<db.ProjectRev>(
                        "SELECT DISTINCT " +
                        "pr.id AS id, " +
                        "pr.uuid AS uuid, " +
                        "pr.branch_type AS branch_type, " +
                        "pr.branch_folder AS branch_folder, " +
                        "pr.number AS number, " +
                        "pr.author AS author, " +
                        "pr.created AS created, " +
                        "pr.notes AS notes, " +
                        "pr.description as description, " +
                        "pr.project_version AS project_version, " +
                        "pr.home_viewpoint_uuid AS home_viewpoint_uuid " +
                        "FROM DocumentContent dc " +
                        "INNER JOIN Document d ON dc.document_id == d.id " +
                        "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
                        "WHERE pr.number <= ? AND d.id == ? ", cur_rev.number, id);
                    foreach (db.ProjectRev rev in resp)
                    {
                        lst.Add(rev);
                    }
                    return ResultInfo.Ok;
                });
                return lst;
            }

            /// <summary>
            /// The base has no revision-specific view and returns null; overrides build one.
            /// </summary>
            public virtual IDocument SelectRevision(db.ProjectRev revision)
            {
                return null;
            }

            /// <summary>
            /// Base check only: restoring is allowed from a trunk revision that is not the current
            /// one, and never while the current revision is the main one. Overrides do the actual
            /// restore.
            /// </summary>
            public virtual bool RestoreRevision(db.ProjectRev revision)
            {
                if (revision.branch_type != db.ProjectBranchType.trunk)
                    return false;
                if (revision.id == project.currentProjectRev.id)
                    return false;
                if (project.Prj4_currentProjectRevIsMain())
                    return false;
                return true;
            }
            /// <summary>
            /// Only a viewer-branch revision can be cleared this way; any other branch type returns
            /// false without touching the database. UpdateAfterSynk runs only when the commit
            /// succeeded.
            /// </summary>
            public virtual bool RemoveViewerRevision()
            {
                if (project.currentProjectRev.branch_type != db.ProjectBranchType.viewer)
                    return false;
                ResultInfo resInfo = project.try_transaction_commit(deleteRevisionDocumentContents);
                if (resInfo.IsOk)
                    UpdateAfterSynk();
                return resInfo.IsOk;
            }

            /// <summary>
            /// Deletes every DocumentContent row of this document that belongs to the current
            /// revision, so after commit the document falls back to rows from earlier revisions.
            /// Rows of other revisions are left untouched.
            /// </summary>
            private ResultInfo deleteRevisionDocumentContents(SQLite.SQLiteConnection dbc)
            {
                /* Удаление данных по объекту в ревизии */
                var col_con = dbc.Table<db.DocumentContent>().Where((row) => row.document_id == this.id && row.project_revision_id == this.project.currentProjectRev.id);
                if(col_con != null)
                {
                    foreach (var con in col_con)
                        dbc.Delete<db.DocumentContent>(con.id);
                }
                return ResultInfo.Ok;
            }


            /// <summary>
            /// Hook for refreshing state after the database changed, empty in the base.
            /// RemoveViewerRevision calls it after a successful delete.
            /// </summary>
            public virtual void UpdateAfterSynk()
            {

            }

            /// <summary>
            /// The getter rebuilds location bytes from path, tags and desc, so comparing them to
            /// path_location_origin detects edits. Location stays null when path is null.
            /// </summary>
            public virtual db.Responce responce
            {
                get
                {
                    db.Responce resp = new db.Responce();
                    resp.id = id;
                    resp.uuid = uuid;
                    resp.external_uuid = external_uuid;
                    // The path's revision goes out as project_revision_id, and the setter reads it
                    // back into path_revision_id.
                    resp.project_revision_id = path_revision_id;
                    if (path != null)
                    {
                        vim.PathLocation pl = new vim.PathLocation();
                        pl.items = path;
                        pl.tags = tags;
                        pl.desc = desc;
                        resp.location = vim.PathLocation.SerializeToBytes(pl);
                    }
                    return resp;
                }
                // path_location_origin keeps the loaded bytes as the baseline for IsChanged and
                // SaveChanges. Author and created are looked up once, from the revision that
                // created the document, under a lock on the shared connection; a failed lookup is
                // logged and leaves them unset.
                set
                {
                    id = value.id;
                    uuid = value.uuid;
                    external_uuid = value.external_uuid;
                    path_revision_id = value.project_revision_id;
                    if (value.location != null)
                    {
                        path_location_origin = value.location;
                        // Fresh bytes replace path, tags and desc together. When value.location is
                        // null, all three and the baseline keep their previous values.
                        var pl = vim.PathLocation.Deserialize(value.location);
                        path = pl.items;
                        tags = pl.tags;
                        desc = pl.desc;
                    }
                    if (author == null)
                    {
                        lock (project.sqliteConnection)
                        {
                            try
                            {
                                var res = project.sqliteConnection.Table<db.ProjectRev>().Where((row) => row.id == value.created_project_revision_id).First();
                                if(res != null)
                                {
                                    author = res.author;
                                    created = res.created;
                                }
                            }
                            catch(System.Exception e)
                            {
                                Log.Write(e.ToString());
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region "DocumentPart"
        public abstract partial class DocumentPart:Document
        {
            public DocumentPart(Project project):base(project)
            {

            }
            /// <summary>
            /// part_id is the part's row id. It is used to query part content, as document_part_id
            /// in new part rows, and by removeDocumentPart.
            /// </summary>
            public int part_id { get; protected set; }
            public String part_uuid { get; protected set; }
            public String part_external_uuid { get; protected set; }
            public String doc_author { get; protected set; }


            /// <summary>
            /// A part is identified by its own external uuid, a whole document by the document's.
            /// </summary>
            public override String UUID {get {return IsPart ? part_external_uuid : external_uuid;}}

            /// <summary>
            /// Depth-first search for the node whose source_id matches docId; the first match wins.
            /// Returns null when nothing matches.
            /// </summary>
            protected vim.Transform_d traverseVimeds(vim.VimedTreeNode node, String docId)
            {
                if (node == null)
                    return null;

                // The == on strings compares ordinally, so the case of the ids must match.
                if (node.source_id == docId)
                    return node.transform;

                // A node with no match and no children ends this branch, and the caller's loop
                // moves on to the next sibling.
                if (node.childs == null)
                    return null;
                foreach (var node_child in node.childs)
                {
                    vim.Transform_d tr = traverseVimeds(node_child, docId);
                    if (tr != null)
                        return tr;
                }

                return null;
            }

            /// <summary>
            /// Same copy-on-write rule as saveChangesDocumentContent, but for part content keyed by
            /// part_id when querying. The inserted row's document_part_id is set from part_id.
            /// </summary>
            protected bool saveChangesDocumentPartContent(db.DocumentContentType content_type, db.Responce res)
            {
                if (project.Prj4_currentProjectRevIsMain())
                    return false;
                return project.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                {
                    // The query uses part_id instead of the document id, so each part keeps its
                    // own chain of content rows across revisions.
                    db.Responce resp = project.queryDocumentPartContent(part_id, content_type);
                    if (resp.project_revision_id == project.currentProjectRev.id)
                    {
                        var part_row = dbc.Table<db.DocumentPartContent>().Where(row => row.id == resp.content_id).First();
                        part_row.location = res.location;
                        dbc.Update(part_row);
                    }
                    else
                    {
                        db.DocumentPartContent doc_part_cont = new db.DocumentPartContent() 
                        {
                            uuid = Guid.NewGuid().ToString("N"),
                                type = content_type,
                                sub_type = resp.sub_type,
                                document_part_id = part_id,
                                project_revision_id = project.currentProjectRev.id,
                                location = res.location
                        };
                        dbc.Insert(doc_part_cont);
                    }
                    return ResultInfo.Ok;
                }).IsOk;
            }

            /// <summary>
            /// Parts save through the part-content table; whole documents use the base path.
            /// </summary>
            public override bool SaveChanges()
            {
                // The part branch repeats the base steps but writes through the part-content
                // table. The cache is notified under UUID, which for a part is part_external_uuid.
                if(IsPart)
                {
                    db.Responce res = responce;
                    if (Utils.IsEquals(path_location_origin, res.location))
                        return false;
                    bool ret = saveChangesDocumentPartContent(db.DocumentContentType.path, res);
                    if (ret)
                    {
                        path_location_origin = res.location;
                        path_revision_id = project.currentProjectRev.id;
                        project.documentsCacheChange(UUID, this, DocumentChange.Field.Path, true);
                    }
                    return ret;
                }
                else
                    return base.SaveChanges();
            }
            /// <summary>
            /// A part is removed by part_id through removeDocumentPart, and a whole document goes
            /// through the base Remove by document id.
            /// </summary>
            public override bool Remove()
            {
                if(IsPart)
                    return project.removeDocumentPart(part_id, this);
                else
                    return base.Remove();
            }
        }
        #endregion
    }
}
