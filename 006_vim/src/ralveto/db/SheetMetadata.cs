namespace ralveto.db
{
    /// <summary>
    /// Project database content kinds; values are implicit, so order matters.
    /// </summary>
    public enum ContentType
    {
        v_scene_definition,
        v_scene_property,
        v_scene_items,
        v_scene_texs,
        v_scene_lights,
        v_scene_texs_dxt,
        v_scene_texs_pvrtc,
        /// <summary>
        /// Count of the v_scene kinds above; it doubles as scene_desc_import below.
        /// </summary>
        v_scene_SIZE,

        /// <summary>
        /// Numbering continues after v_scene_SIZE, so scene_desc has the same value as
        /// v_scene_SIZE.
        /// </summary>
        scene_desc,
        e_settings,
        e_sky,
        e_watermark,
        thumb,
        p_settings,

        /// <summary>
        /// Count of all kinds; keep it last among the sequential members.
        /// </summary>
        SIZE, //latest for project meta
        /// <summary>
        /// Shares its value with v_scene_SIZE and scene_desc.
        /// </summary>
        scene_desc_import = v_scene_SIZE, //overlaped name for SDK
        m_scene_import = scene_desc_import,
        m_scene_description = scene_desc,
        e_settings_import = SIZE + 1,
    }

    public enum DocumentType
    {
        view, //3D project
        sheet, //2D sheet container
        track,
        cad,
        m_view = view,
        dimension_viewer_view = sheet,

        /// <summary>
        /// Count of document types; add new ones above it.
        /// </summary>
        SIZE,
    }

    public enum DocumentPartType
    {
        view, //3D document part
        sheet, //2D sheet file

        SIZE
    }

    public enum DocumentContentType
    {
        link,
        import,
        property,

        user_property,

        body,
        path,

        SIZE,
        thumb = SIZE,
    }

    public enum DocumentContentSubType
    {
        _default,
        sheet_tiles, //tiles data, order
        sheet_pdf,
        sheet_dwf,
    }

    public enum ImportRecordType
    {
        marker,
        started,
        ended,
        info,
    }

    public enum ProjectPropType
    {
        project_created,
        bucket_name, // StorageLogical prop. Before bucket_name and title has been stored in ini
        title,
        title_changed,
        cloud_storage_api, //legacy StorageApi class name
        cloud_storage_local_dir, //local directory for cached cloud files
        last_revision_id,
        last_update_revision_number,
        region,
        revisionBeforeDetaching,
        bucketNameBeforeDetaching,
        home_viewpoint_changed,
        permissions,

        /// <summary>
        /// Fixed at 32 rather than counted, leaving room for more props; members above must stay
        /// below 32.
        /// </summary>
        SIZE = 32, //props size
    }
}
