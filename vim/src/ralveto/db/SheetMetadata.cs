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
        /// Numbering continues after v_scene_SIZE, so scene_desc is one more than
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
        /// Shares its value with v_scene_SIZE, one less than scene_desc.
        /// </summary>
        scene_desc_import = v_scene_SIZE, //overlaped name for SDK
        m_scene_import = scene_desc_import,
        m_scene_description = scene_desc,
        e_settings_import = SIZE + 1,
        // names the cloud library (amazon) uses
        viewer_properties = v_scene_property,
        viewer_blob_generic = v_scene_items,
        viewer_blob_textures = v_scene_texs,
        viewer_blob_lightmaps = v_scene_lights,
        viewer_blob_textures_dxt = v_scene_texs_dxt,
        viewer_blob_textures_pvrtc = v_scene_texs_pvrtc,
        scene_hl = scene_desc,
        viewer_settings = e_settings,
        viewer_skybox_panorama = e_sky,
        viewer_watermark = e_watermark,
        document_preview = thumb,
        settings = p_settings,
        editorscene = e_settings, // names the viewer (ui) uses
        EditorSceneSettings = e_settings,
        watermarkimage = e_watermark,
        scene_3_19 = SIZE + 2, // the scene kept from before 3.19
        scene_hlvrsn = SIZE + 3,
        AmazonLinksTable = SIZE + 4,
    }

    public enum DocumentType
    {
        view, //3D project
        sheet, //2D sheet container
        track,
        cad,
        v1_view, // viewpoint changed by the user, converted from a v1 project
        video,
        m_view = view,
        dimension_viewer_view = sheet,

        /// <summary>
        /// Count of document types; add new ones above it.
        /// </summary>
        SIZE,
        SCENE = view,
        cadscene = view,
        SHEET = sheet,
        TRACK = track,
        CAD = cad,
        VIEWPOINT = v1_view,
    }

    public enum DocumentPartType
    {
        view, //3D document part
        sheet, //2D sheet file
        cad, //sheet of a cad document
        v1_viewport, //viewpoint converted from a v1 project

        SIZE,
        SHEET = sheet,
        VIEWPOINT = v1_viewport,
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
        location_file = body,
        location_properties_file = property,
        location_user_properties_file = user_property,
        location_viewer_file = thumb + 1,
    }

    public enum DocumentContentSubType
    {
        _default,
        sheet_tiles, //tiles data, order
        sheet_pdf,
        sheet_dwf,
        sheet_desc,
        DWF = sheet_dwf,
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
        Is_Cloud,
        is_valid,
        hasChanges,
        VIEWER_SCENE_CHANGED,
        VIEWPOINTS_REMOVED,
        // names the cloud library (amazon) uses
        BuketName = bucket_name,
        AWS_Bucket_Name = bucket_name,
        bucketName = bucket_name,
        Name = title,
        proj_Title = title,
        ReCommitTitle = title_changed,
        Api_WCF_URL = cloud_storage_api,
        S3Service = cloud_storage_api,
        cloud_storage = cloud_storage_api,
        S3LocalDir = cloud_storage_local_dir,
        Local_Storage_Path = cloud_storage_local_dir,
        local_storage_path = cloud_storage_local_dir,
        Last_Rev_Id = last_revision_id,
        current_rev_id = last_revision_id,
        revisionNum = last_revision_id,
        Last_Rev_Number = last_update_revision_number,
        lastUpdated = last_update_revision_number,
        Amazon_Region_Id = region,
        server_region = region,
        serverkey = region,
        ServerNodeID = region,
        Uris_Permissions_Serial = permissions,

        /// <summary>
        /// Fixed at 32 rather than counted, leaving room for more props; members above must stay
        /// below 32.
        /// </summary>
        SIZE = 32, //props size
    }
}
