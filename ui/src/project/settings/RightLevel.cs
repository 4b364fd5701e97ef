/*
 * Holds an editable copy of one license role's permission flags for the settings UI and tracks how
 * it differs from the role last received from the server. Each public flag setter writes its
 * backing field only when the matching is_enable_ flag allows it. It then calls checkChanged,
 * which runs updateEnable to re-derive dependent flags and locks, and raises OnWasChanged.
 * IsChanged and Revert compare against, or copy from, the stored EdAccessRole, while the
 * RightLevelDescriptor header tracks the role name separately. ApplyChanges sends a snapshot built
 * by get() to the server and, on success, adopts the returned role as the new baseline.
 */
using System;

namespace project.settings
{
	public class RightLevel : IRightLevel, IChangeable
	{
		/// <summary>
		/// The header is stored before the role because set(ed) calls IsChanged, which returns
		/// false while header is null. When IsChanged is true, set(ed) goes through Revert and
		/// copies the role's permissions into the backing fields. When ed or its permissions is
		/// null, the flags stay false and only the locks are computed.
		/// </summary>
		public RightLevel(RightLevelDescriptor header, amazon.lib.RevisionControl.EdAccessRole ed)
		{
			this.licenseManager = ProjectRights.Instance.LicenseManager as LicenseManager;
			set(header);
			// by ed
			set(ed);
		}
		/// <summary>
		/// Copies every flag value but not the server role, so the copy has ed null. As a result
		/// IsChanged and IsLinkedToWeb are false and both stats counts report 0.
		/// </summary>
		public RightLevel(RightLevel other)
		{
			this.licenseManager = other.licenseManager;
			// The new descriptor is built from a name only, so its Id is 0 and its own IsChanged
			// is false. It takes Header.Name rather than ModifieredName, so a pending rename is
			// not carried over, and the name is empty when the source header has no role header.
			header = new RightLevelDescriptor(other.Header.Name);
			// Copy all permission values.
			_edit_3d = other._edit_3d;
			_append_3d = other._append_3d;
			_edit_2d = other._edit_2d;
			_append_2d = other._append_2d;
			_add_edit_viewpoints = other._add_edit_viewpoints;
			_add_edit_videotracks = other._add_edit_videotracks;
			_view_public_issues = other._view_public_issues;
			_create_issue = other._create_issue;
			_comment_issue = other._comment_issue;
			_edit_issue_status = other._edit_issue_status;
			_close_issue = other._close_issue;
			_edit_issue_title = other._edit_issue_title;
			_edit_issue_deadline = other._edit_issue_deadline;
			_edit_issue_assignee = other._edit_issue_assignee;
			_edit_issue_reporter = other._edit_issue_reporter;
			_edit_issue_watchers = other._edit_issue_watchers;
			_edit_issue_visibility = other._edit_issue_visibility;
			_tag_issue = other._tag_issue;
			_create_new_tags = other._create_new_tags;
			_edit_issue_markup = other._edit_issue_markup;
			_delete_issue = other._delete_issue;
			_manage_project_rights = other._manage_project_rights;
			_revert_project_to_older_revision = other._revert_project_to_older_revision;
			// Recomputes the locks from the copied flags; with manage_project_rights set, this
			// also forces every flag true.
			updateEnable();
		}

		/// <summary>
		/// Starts with all flags false, an empty-named descriptor and no role, so IsChanged stays
		/// false until set(ed) supplies one.
		/// </summary>
		public RightLevel()
		{
			this.licenseManager = ProjectRights.Instance.LicenseManager as LicenseManager;
			header = new RightLevelDescriptor(string.Empty);
			updateEnable();
		}

		public IRightLevelDescriptor Header { get { return this.header; } }
		/// <summary>
		/// Renaming goes through the descriptor and then checkChanged, so the locks are recomputed
		/// and OnWasChanged fires even though no flag changed.
		/// </summary>
		public string HeaderModifieredName { get { return Header.ModifieredName; } set { Header.ModifieredName = value; checkChanged(); } }
		/// <summary>
		/// Reads the member and project counts from the role's stats; the result is 0 when there is
		/// no role or no stats.
		/// </summary>
		public int NumberOfAssignedUsers { get { return ed == null ? 0 : ed.stats == null ? 0 : ed.stats.members; } }
		public int NumberOfAffectedProjects { get { return ed == null ? 0 : ed.stats == null ? 0 : ed.stats.projects; } }
		/// <summary>
		/// True once a server role has been attached through the constructor or set(ed).
		/// </summary>
		public bool IsLinkedToWeb { get { return ed != null; } }
		/// <summary>
		/// Every flag property follows the same pattern: a write is dropped silently while its
		/// is_enable_ flag is false; otherwise it stores the value and calls checkChanged, which
		/// may force other flags. Example: setting edit_3d to true makes updateEnable set append_3d
		/// true and lock it, so a later append_3d = false is ignored.
		/// </summary>
		public bool edit_3d
		{
			get { return _edit_3d; }
			set {
				if (is_enable_edit_3d) {
					_edit_3d = value;
					checkChanged();
				}
			}
		}
		public bool append_3d
		{
			get { return _append_3d; }
			set {
				if (is_enable_append_3d) {
					_append_3d = value;
					checkChanged();
				}
			}
		}
		public bool edit_2d
		{
			get { return _edit_2d; }
			set {
				if (is_enable_edit_2d) {
					_edit_2d = value;
					checkChanged();
				}
			}
		}
		public bool append_2d
		{
			get { return _append_2d; }
			set {
				if (is_enable_append_2d) {
					_append_2d = value;
					checkChanged();
				}
			}
		}
		public bool add_edit_viewpoints
		{
			get { return _add_edit_viewpoints; }
			set {
				if (is_enable_add_edit_viewpoints) {
					_add_edit_viewpoints = value;
					checkChanged();
				}
			}
		}
		public bool add_edit_videotracks
		{
			get { return _add_edit_videotracks; }
			set {
				if (is_enable_add_edit_videotracks) {
					_add_edit_videotracks = value;
					checkChanged();
				}
			}
		}
		public bool view_public_issues
		{
			get { return _view_public_issues; }
			set {
				if (is_enable_view_public_issues) {
					_view_public_issues = value;
					checkChanged();
				}
			}
		}
		public bool create_issue
		{
			get { return _create_issue; }
			set {
				if (is_enable_create_issue) {
					_create_issue = value;
					checkChanged();
				}
			}
		}
		public bool comment_issue
		{
			get { return _comment_issue; }
			set {
				if (is_enable_comment_issue) {
					_comment_issue = value;
					checkChanged();
				}
			}
		}
		public bool edit_issue_status
		{
			get { return _edit_issue_status; }
			set {
				if (is_enable_edit_issue_status) {
					_edit_issue_status = value;
					checkChanged();
				}
			}
		}
		public bool close_issue
		{
			get { return _close_issue; }
			set {
				if (is_enable_close_issue) {
					_close_issue = value;
					checkChanged();
				}
			}
		}
		public bool edit_issue_title
		{
			get { return _edit_issue_title; }
			set {
				if (is_enable_edit_issue_title) {
					_edit_issue_title = value;
					checkChanged();
				}
			}
		}
		public bool edit_issue_deadline
		{
			get { return _edit_issue_deadline; }
			set {
				if (is_enable_edit_issue_deadline) {
					_edit_issue_deadline = value;
					checkChanged();
				}
			}
		}
		public bool edit_issue_assignee
		{
			get { return _edit_issue_assignee; }
			set {
				if (is_enable_edit_issue_assignee) {
					_edit_issue_assignee = value;
					checkChanged();
				}
			}
		}
		public bool edit_issue_reporter
		{
			get { return _edit_issue_reporter; }
			set {
				if (is_enable_edit_issue_reporter) {
					_edit_issue_reporter = value;
					checkChanged();
				}
			}
		}
		public bool edit_issue_watchers
		{
			get { return _edit_issue_watchers; }
			set {
				if (is_enable_edit_issue_watchers) {
					_edit_issue_watchers = value;
					checkChanged();
				}
			}
		}
		public bool edit_issue_visibility
		{
			get { return _edit_issue_visibility; }
			set {
				if (is_enable_edit_issue_visibility) {
					_edit_issue_visibility = value;
					checkChanged();
				}
			}
		}
		public bool tag_issue
		{
			get { return _tag_issue; }
			set {
				if (is_enable_tag_issue) {
					_tag_issue = value;
					checkChanged();
				}
			}
		}
		public bool create_new_tags
		{
			get { return _create_new_tags; }
			set {
				if (is_enable_create_new_tags) {
					_create_new_tags = value;
					checkChanged();
				}
			}
		}
		public bool edit_issue_markup
		{
			get { return _edit_issue_markup; }
			set {
				if (is_enable_edit_issue_markup) {
					_edit_issue_markup = value;
					checkChanged();
				}
			}
		}
		public bool delete_issue
		{
			get { return _delete_issue; }
			set {
				if (is_enable_delete_issue) {
					_delete_issue = value;
					checkChanged();
				}
			}
		}
		/// <summary>
		/// Setting this true makes updateEnable force every flag true and lock all of them, this
		/// one included. Afterwards it cannot be cleared through the setter; only Revert or set(ed)
		/// rewrite the backing field.
		/// </summary>
		public bool manage_project_rights
		{
			get { return _manage_project_rights; }
			set {
				if (is_enable_manage_project_rights) {
					_manage_project_rights = value;
					checkChanged();
				}
			}
		}
		public bool revert_project_to_older_revision
		{
			get { return _revert_project_to_older_revision; }
			set {
				if (is_enable_revert_project_to_older_revision) {
					_revert_project_to_older_revision = value;
					checkChanged();
				}
			}
		}
		/// <summary>
		/// Lock flags: true means the matching permission may be changed through its setter. Only
		/// updateEnable writes them.
		/// </summary>
		public bool is_enable_edit_3d { get; private set; }
		public bool is_enable_append_3d { get; private set; }
		public bool is_enable_edit_2d { get; private set; }
		public bool is_enable_append_2d { get; private set; }
		public bool is_enable_add_edit_viewpoints { get; private set; }
		public bool is_enable_add_edit_videotracks { get; private set; }
		public bool is_enable_view_public_issues { get; private set; }
		public bool is_enable_create_issue { get; private set; }
		public bool is_enable_comment_issue { get; private set; }
		public bool is_enable_edit_issue_status { get; private set; }
		public bool is_enable_close_issue { get; private set; }
		public bool is_enable_edit_issue_title { get; private set; }
		public bool is_enable_edit_issue_deadline { get; private set; }
		public bool is_enable_edit_issue_assignee { get; private set; }
		public bool is_enable_edit_issue_reporter { get; private set; }
		public bool is_enable_edit_issue_watchers { get; private set; }
		public bool is_enable_edit_issue_visibility { get; private set; }
		public bool is_enable_tag_issue { get; private set; }
		public bool is_enable_create_new_tags { get; private set; }
		public bool is_enable_edit_issue_markup { get; private set; }
		public bool is_enable_delete_issue { get; private set; }
		public bool is_enable_manage_project_rights { get; private set; }
		public bool is_enable_revert_project_to_older_revision { get; private set; }

		/// <summary>
		/// Recomputes every lock from the current backing fields, starting with everything enabled
		/// and then applying the dependency rules. It also writes backing fields, so it must run
		/// after any bulk assignment, as in Revert and the copy constructor.
		/// </summary>
		void updateEnable()
		{
			var is_can = true;
			is_enable_edit_3d = is_can; is_enable_append_3d = is_can;
			is_enable_edit_2d = is_can; is_enable_append_2d = is_can;
			is_enable_add_edit_viewpoints = is_can; is_enable_add_edit_videotracks = is_can;
			is_enable_view_public_issues = is_can; is_enable_create_issue = is_can;
			is_enable_comment_issue = is_can; is_enable_edit_issue_status = is_can; is_enable_close_issue = is_can;
			is_enable_edit_issue_title = is_can; is_enable_edit_issue_deadline = is_can;
			is_enable_edit_issue_assignee = is_can; is_enable_edit_issue_reporter = is_can; is_enable_edit_issue_watchers = is_can;
			is_enable_edit_issue_visibility = is_can;
			is_enable_tag_issue = is_can; is_enable_create_new_tags = is_can;
			is_enable_edit_issue_markup = is_can; is_enable_delete_issue = is_can;
			is_enable_manage_project_rights = is_can;
			is_enable_revert_project_to_older_revision = is_can;

			// manage_project_rights implies every other permission: all locks are cleared and all
			// flags are forced true. The is_can assignments in this block only chain the constant
			// into each target.
			if (_manage_project_rights) {
				is_enable_revert_project_to_older_revision = is_can = false;
				is_enable_delete_issue = is_can = false;
				is_enable_edit_issue_markup = is_can = false;
				is_enable_create_new_tags = is_can = false;
				is_enable_tag_issue = is_can = false;
				is_enable_edit_issue_visibility = is_can = false;
				is_enable_edit_issue_watchers = is_can = false;
				is_enable_edit_issue_reporter = is_can = false;
				is_enable_edit_issue_assignee = is_can = false;
				is_enable_edit_issue_deadline = is_can = false;
				is_enable_edit_issue_title = is_can = false;
				is_enable_close_issue = is_can = false;
				is_enable_edit_issue_status = is_can = false;
				is_enable_comment_issue = is_can = false;
				is_enable_create_issue = is_can = false;
				is_enable_view_public_issues = is_can = false;
				is_enable_add_edit_videotracks = is_can = false;
				is_enable_add_edit_viewpoints = is_can = false;
				is_enable_append_2d = is_can = false;
				is_enable_edit_2d = is_can = false;
				is_enable_append_3d = is_can = false;
				is_enable_edit_3d = is_can = false;

				_revert_project_to_older_revision = is_can = true;
				_manage_project_rights = is_can = true;
				_delete_issue = is_can = true;
				_edit_issue_markup = is_can = true;
				_create_new_tags = is_can = true;
				_tag_issue = is_can = true;
				_edit_issue_visibility = is_can = true;
				_edit_issue_watchers = is_can = true;
				_edit_issue_reporter = is_can = true;
				_edit_issue_assignee = is_can = true;
				_edit_issue_deadline = is_can = true;
				_edit_issue_title = is_can = true;
				_close_issue = is_can = true;
				_edit_issue_status = is_can = true;
				_comment_issue = is_can = true;
				_create_issue = is_can = true;
				_view_public_issues = is_can = true;
				_add_edit_videotracks = is_can = true;
				_add_edit_viewpoints = is_can = true;
				_append_2d = is_can = true;
				_edit_2d = is_can = true;
				_append_3d = is_can = true;
				_edit_3d = is_can = true;
			} else {
				// Otherwise four implications hold, each forcing the dependent flag true and
				// locking it: edit_3d implies append_3d, edit_2d implies append_2d, close_issue
				// implies edit_issue_status, and create_new_tags implies tag_issue. Clearing the
				// stronger flag later unlocks the dependent one but leaves it true.
				if (_edit_3d) {
					_append_3d = true; is_enable_append_3d = false;
				}
				if (_edit_2d) {
					_append_2d = true; is_enable_append_2d = false;
				}
				if (_close_issue) {
					_edit_issue_status = true; is_enable_edit_issue_status = false;
				}
				if (_create_new_tags) {
					_tag_issue = true; is_enable_tag_issue = false;
				}
			}
		}
		/// <summary>
		/// Compares each backing field with the stored role's permissions and reports the first
		/// difference. It dereferences ed.permissions directly, so it is only read after IsChanged
		/// or IsOnlyNameChanged has checked ed and ed.permissions for null; Revert relies on the
		/// same check through IsChanged.
		/// </summary>
		bool isChanged
		{
			get
			{
				if (_edit_3d != ed.permissions.edit_3d) {
					return true;
				}
				if (_append_3d != ed.permissions.append_3d) {
					return true;
				}

				if (_edit_2d != ed.permissions.edit_2d) {
					return true;
				}
				if (_append_2d != ed.permissions.append_2d) {
					return true;
				}

				if (_add_edit_viewpoints != ed.permissions.add_edit_viewpoints) {
					return true;
				}
				if (_add_edit_videotracks != ed.permissions.add_edit_videotracks) {
					return true;
				}

				if (_view_public_issues != ed.permissions.view_public_issues) {
					return true;
				}
				if (_create_issue != ed.permissions.create_issue) {
					return true;
				}
				if (_comment_issue != ed.permissions.comment_issue) {
					return true;
				}
				if (_edit_issue_status != ed.permissions.edit_issue_status) {
					return true;
				}
				if (_close_issue != ed.permissions.close_issue) {
					return true;
				}
				if (_edit_issue_title != ed.permissions.edit_issue_title) {
					return true;
				}
				if (_edit_issue_deadline != ed.permissions.edit_issue_deadline) {
					return true;
				}
				if (_edit_issue_assignee != ed.permissions.edit_issue_assignee) {
					return true;
				}
				if (_edit_issue_reporter != ed.permissions.edit_issue_reporter) {
					return true;
				}
				if (_edit_issue_watchers != ed.permissions.edit_issue_watchers) {
					return true;
				}
				if (_edit_issue_visibility != ed.permissions.edit_issue_visibility) {
					return true;
				}
				if (_tag_issue != ed.permissions.tag_issue) {
					return true;
				}
				if (_create_new_tags != ed.permissions.create_new_tags) {
					return true;
				}
				if (_edit_issue_markup != ed.permissions.edit_issue_markup) {
					return true;
				}
				if (_delete_issue != ed.permissions.delete_issue) {
					return true;
				}

				if (_manage_project_rights != ed.permissions.manage_project_rights) {
					return true;
				}
				if (_revert_project_to_older_revision != ed.permissions.revert_project_to_older_revision) {
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// True when the descriptor's name differs from the server's but every flag matches; false
		/// when no header, role or permissions are attached.
		/// </summary>
		public bool IsOnlyNameChanged
		{
			get
			{
				if ((header == null) || (ed == null) || (ed.permissions == null)) {
					return false;
				}
				return (header.IsChanged && (!isChanged));
			}
		}


		/// <summary>
		/// A name change is checked first; otherwise the flags are compared. Without a role or its
		/// permissions there is no baseline, so this reports false, which also makes ApplyChanges
		/// return Ok without a request and makes Revert do nothing.
		/// </summary>
		public bool IsChanged
		{
			get
			{
				if ((header == null) || (ed == null) || (ed.permissions == null)) {
					return false;
				}
				if (header.IsChanged) {
					return true;
				}
				return isChanged;
			}
		}

		public event System.Action  OnWasChanged;
		void onWasChanged()
		{
			if (OnWasChanged != null) {
				OnWasChanged ();
			}
		}

		/// <summary>
		/// The locks are refreshed before the event fires, so listeners read enable states that
		/// match the new values.
		/// </summary>
		void checkChanged()
		{
			updateEnable ();
			onWasChanged ();
		}

		/// <summary>
		/// Returns a process that completes with the server's result. The checks run in order: no
		/// change gives Ok immediately, a non-current project rights instance or a license_id of 0
		/// gives Failed_Unauthorized, and only then is a request sent.
		/// </summary>
		public threading.IAsyncProcess  ApplyChanges()
		{
			if (!IsChanged) {
				return new AsyncProcessRight().setResult(amazon.lib.ResultInfo.Ok);
			}
			if ((!licenseManager.projectRights.IsCurrentInstance) || (licenseManager.projectRights.license_id == 0)) {
				return new AsyncProcessRight().setResult(new amazon.lib.ResultInfo(amazon.lib.Result.Failed_Unauthorized));
			}
			// The snapshot carries the pending name (ModifieredName), the current flag values and
			// the stored stats.
			var ed_role = get ();
			var process = new AsyncProcessRight();
			// The callback may run after the project rights instance has been replaced; in that
			// case it returns without touching this object or setting the process result.
			amazon.lib.RevisionControl.Request_LicenseRoleEdit (licenseManager.projectRights.license_id, ed_role,  (amazon.lib.ResultInfo res, amazon.lib.RevisionControl.EdAccessRole _role) => {
				if (!licenseManager.projectRights.IsCurrentInstance) {
					return;
				}
				if (res.IsOk) {
					// The header baseline is updated before set(_role), so when the server
					// accepted the new name the descriptor no longer counts as changed. set(_role)
					// then copies the server's flags through Revert if they differ from the local
					// ones.
					header.set(_role.header);
					set(_role);
					// After a successful update, other clients are notified through the notifier
					// client only if it exists and is ready; PermissionUpdate runs in either case.
					amazon.lib.Notifier.NetworkBaseClient notifierClient = amazon.lib.Notifier.NetworkBaseClient.Instance;
					if ((notifierClient != null) && (notifierClient.IsReady)) {
						notifierClient.OpLicense_Operation(new Notifier.protocol.LicenseOperation {
							code = Notifier.protocol.LicenseOperation.Code.RoleUpdated
						});
					}
					vim.Marker.api.PermissionUpdate();
				}
				// The result is passed on for both success and failure; on failure the local edits
				// are kept.
				process.setResult(res);
			});
			return process;
		}
		/// <summary>
		/// Discards local edits by restoring the header name and copying every flag from the stored
		/// role. It then recomputes the locks, which may re-force dependent flags, and raises
		/// OnWasChanged. It does nothing when IsChanged is false, including when no role is
		/// attached.
		/// </summary>
		public void  Revert()
		{
			if (!IsChanged) {
				return;
			}
			header.Revert();
			_edit_3d = ed.permissions.edit_3d;
			_append_3d = ed.permissions.append_3d;

			_edit_2d = ed.permissions.edit_2d;
			_append_2d = ed.permissions.append_2d;

			_add_edit_viewpoints = ed.permissions.add_edit_viewpoints;
			_add_edit_videotracks = ed.permissions.add_edit_videotracks;

			_view_public_issues = ed.permissions.view_public_issues;
			_create_issue = ed.permissions.create_issue;
			_comment_issue = ed.permissions.comment_issue;
			_edit_issue_status = ed.permissions.edit_issue_status;
			_close_issue = ed.permissions.close_issue;
			_edit_issue_title = ed.permissions.edit_issue_title;
			_edit_issue_deadline = ed.permissions.edit_issue_deadline;
			_edit_issue_assignee = ed.permissions.edit_issue_assignee;
			_edit_issue_reporter = ed.permissions.edit_issue_reporter;
			_edit_issue_watchers = ed.permissions.edit_issue_watchers;
			_edit_issue_visibility = ed.permissions.edit_issue_visibility;
			_tag_issue = ed.permissions.tag_issue;
			_create_new_tags = ed.permissions.create_new_tags;
			_edit_issue_markup = ed.permissions.edit_issue_markup;
			_delete_issue = ed.permissions.delete_issue;

			_manage_project_rights = ed.permissions.manage_project_rights;
			_revert_project_to_older_revision = ed.permissions.revert_project_to_older_revision;
			updateEnable();
			onWasChanged ();
		}
		/// <summary>
		/// Replaces the descriptor without raising events or recomputing locks; the constructor
		/// calls it before set(ed).
		/// </summary>
		public void  set(RightLevelDescriptor header)
		{
			this.header = header;
		}

		/// <summary>
		/// Attaches a new baseline role. If the local state differs from it, Revert copies its
		/// values in and raises OnWasChanged; otherwise only the locks are recomputed. Returns this
		/// for chaining.
		/// </summary>
		public RightLevel  set(amazon.lib.RevisionControl.EdAccessRole ed)
		{
			this.ed = ed;
			if (IsChanged) {
				Revert ();
			} else {
				updateEnable();
			}
			return this;
		}
		/// <summary>
		/// Builds a fresh EdAccessRole from the current state, using the header Id (0 when the
		/// descriptor has no role header) and the edited name.
		/// </summary>
		public amazon.lib.RevisionControl.EdAccessRole  get()
		{
			var header = new amazon.lib.RevisionControl.EdAccessRoleHeader(this.header.Id, this.header.ModifieredName);
			var ed = new amazon.lib.RevisionControl.EdAccessRole (header);
			var permissions = new amazon.lib.RevisionControl.EdAccessRole.Permissions();
			permissions.edit_3d = edit_3d;
			permissions.append_3d = append_3d;
			permissions.edit_2d = edit_2d;
			permissions.append_2d = append_2d;
			permissions.add_edit_viewpoints = add_edit_viewpoints;
			permissions.add_edit_videotracks = add_edit_videotracks;
			permissions.view_public_issues = view_public_issues;
			permissions.create_issue = create_issue ;
			permissions.comment_issue = comment_issue;
			permissions.edit_issue_status = edit_issue_status;
			permissions.close_issue = close_issue;
			permissions.edit_issue_title = edit_issue_title;
			permissions.edit_issue_deadline = edit_issue_deadline;
			permissions.edit_issue_assignee = edit_issue_assignee;
			permissions.edit_issue_reporter = edit_issue_reporter;
			permissions.edit_issue_watchers = edit_issue_watchers;
			permissions.edit_issue_visibility = edit_issue_visibility;
			permissions.tag_issue = tag_issue;
			permissions.create_new_tags = create_new_tags;
			permissions.edit_issue_markup = edit_issue_markup;
			permissions.delete_issue = delete_issue;
			permissions.manage_project_rights = manage_project_rights;
			permissions.revert_project_to_older_revision = revert_project_to_older_revision;
			ed.set(permissions);
			// Stats are copied only when a role is attached; a role without stats yields a new
			// Stats object with default counts.
			if (this.ed != null) {
				var stats = new amazon.lib.RevisionControl.EdAccessRole.Stats();
				if (this.ed.stats != null) {
					stats.members = this.ed.stats.members;
					stats.projects = this.ed.stats.projects;
				}
				ed.set(stats);
			}
			return ed;
		}

		/// <summary>
		/// Backing fields hold the edited values. The public setters guard them, and updateEnable
		/// may overwrite them.
		/// </summary>
		private bool  _edit_3d;
		private bool  _append_3d;
		private bool  _edit_2d;
		private bool  _append_2d;
		private bool  _add_edit_viewpoints;
		private bool  _add_edit_videotracks;
		private bool  _view_public_issues;
		private bool  _create_issue;
		private bool  _comment_issue;
		private bool  _edit_issue_status;
		private bool  _close_issue;
		private bool  _edit_issue_title;
		private bool  _edit_issue_deadline;
		private bool  _edit_issue_assignee;
		private bool  _edit_issue_reporter;
		private bool  _edit_issue_watchers;
		private bool  _edit_issue_visibility;
		private bool  _tag_issue;
		private bool  _create_new_tags;
		private bool  _edit_issue_markup;
		private bool  _delete_issue;
		private bool  _manage_project_rights;
		private bool  _revert_project_to_older_revision;

		/// <summary>
		/// Taken from ProjectRights.Instance at construction, or shared with the source object when
		/// copying. ApplyChanges uses its projectRights for the license_id and the current-instance
		/// check.
		/// </summary>
		private LicenseManager licenseManager;

		private RightLevelDescriptor header;
		/// <summary>
		/// The last role received from the server: the baseline for IsChanged and Revert, and the
		/// source of the stats.
		/// </summary>
		private amazon.lib.RevisionControl.EdAccessRole ed;
	}
}
