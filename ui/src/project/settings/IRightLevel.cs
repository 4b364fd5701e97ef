/*
 * Describes one permission level for the settings UI: a read-only descriptor, a settable name, two
 * usage counts and twenty-three boolean permissions, each with a read-only is_enable_ counterpart.
 * ILicenseManager.CreateRightLevel takes a level of this shape.
 */
using static ralveto.Project;

namespace project.settings
{
    public interface IRightLevel:IChangeable
    {
        /// <summary>
        /// The same descriptor type that ILicenseManager and IProjectRights take when fetching,
        /// removing or assigning a level.
        /// </summary>
        IRightLevelDescriptor Header { get; }
        /// <summary>
        /// HeaderModifieredName has a setter while Header has none, so a name edit goes through
        /// this property rather than the descriptor.
        /// </summary>
        string HeaderModifieredName { get; set; }

        /// <summary>
        /// Both counts are read-only.
        /// </summary>
        int NumberOfAssignedUsers { get; }
        int NumberOfAffectedProjects { get; }
        
        /// <summary>
        /// Separates a rename from a change to the permission flags.
        /// </summary>
        bool IsOnlyNameChanged { get; }
        bool IsLinkedToWeb { get; }

        /// <summary>
        /// Each permission below pairs with a read-only is_enable_ getter. Whether a permission may
        /// be changed is decided by the implementation, not by callers.
        /// </summary>
        bool edit_3d { get; set; }
        bool append_3d { get; set; }
        bool edit_2d { get; set; }
        bool append_2d { get; set; }
        bool add_edit_viewpoints { get; set; }
        bool add_edit_videotracks { get; set; }
        bool view_public_issues { get; set; }
        bool create_issue { get; set; }
        bool comment_issue { get; set; }
        bool edit_issue_status { get; set; }
        bool close_issue { get; set; }
        bool edit_issue_title { get; set; }
        bool edit_issue_deadline { get; set; }
        bool edit_issue_assignee { get; set; }
        bool edit_issue_reporter { get; set; }
        bool edit_issue_watchers { get; set; }
        bool edit_issue_visibility { get; set; }
        bool tag_issue { get; set; }
        bool create_new_tags { get; set; }
        bool edit_issue_markup { get; set; }
        bool delete_issue { get; set; }
        bool manage_project_rights { get; set; }
        bool revert_project_to_older_revision { get; set; }

        /// <summary>
        /// Each getter here matches the flag above that has the same suffix, for example
        /// is_enable_tag_issue and tag_issue. The interface itself does not stop a setter from
        /// being called when the matching getter returns false.
        /// </summary>
        bool is_enable_edit_3d{ get; }
        bool is_enable_append_3d { get; }
        bool is_enable_edit_2d { get; }
        bool is_enable_append_2d { get; }
        bool is_enable_add_edit_viewpoints { get; }
        bool is_enable_add_edit_videotracks { get; }
        bool is_enable_view_public_issues { get; }
        bool is_enable_create_issue { get; }
        bool is_enable_comment_issue { get; }
        bool is_enable_edit_issue_status { get; }
        bool is_enable_close_issue { get; }
        bool is_enable_edit_issue_title { get; }
        bool is_enable_edit_issue_deadline { get; }
        bool is_enable_edit_issue_assignee { get; }
        bool is_enable_edit_issue_reporter { get; }
        bool is_enable_edit_issue_watchers { get; }
        bool is_enable_edit_issue_visibility { get; }
        bool is_enable_tag_issue { get; }
        bool is_enable_create_new_tags{ get; }
        bool is_enable_edit_issue_markup { get; }
        bool is_enable_delete_issue { get; }
        bool is_enable_manage_project_rights { get; }
        /// <summary>
        /// Twenty-three getters, one for each of the twenty-three flags, so adding a permission
        /// means adding both a flag and its is_enable_ getter.
        /// </summary>
        bool is_enable_revert_project_to_older_revision{ get; }
    }
}
