/*
 * Declares the sqlite-net row types of a project database: settings, revisions, content,
 * documents, document parts and their content, cloud fingerprints and content, and local imports,
 * plus Responce for combined rows. Most tables use an int id that SQLite assigns on insert, while
 * ProjectProp is keyed by its enum and the two cloud tables by a long hash. Content rows keep
 * location as bytes and carry a project_revision_id.
 */
using System;
using SQLite;

namespace ralveto.db
{
    /// <summary>
    /// One row per ProjectPropType value; the class does not fix which as* field carries the value,
    /// and the others keep their defaults.
    /// </summary>
    public class ProjectProp
    {
        [PrimaryKey]
        public ProjectPropType id { get; set; }
        public int asInt { get; set; }
        public string asString { get; set; }
        public bool asBool { get; set; }
        public DateTime asDateTime { get; set; }
        public byte[] asBlob { get; set; }
    }

    public class ProjectRev
    {
        [PrimaryKey,AutoIncrement]
        public int id { get; set; }
        public string uuid { get; set; }

        public ProjectBranchType branch_type { get; set; }

        public string branch_folder { get; set; }
        public int number { get; set; }
        public string author { get; set; }
        public DateTime created { get; set; }
        public string notes { get; set; }
        public string description { get; set; }
        public string project_version { get; set; }
        public string home_viewpoint_uuid { get; set; }
    }

    /// <summary>
    /// Project-level content with no document link.
    /// </summary>
    public class Content
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string uuid { get; set; }
        public ContentType content_type {get; set;}
        public byte[] location { get; set; }
        public int project_revision_id { get; set; }
    }

    public class Document
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string uuid { get; set; }
        public string external_uuid { get; set; }
        public DocumentType type { get; set; }
        public int created_project_revision_id { get; set; }
    }
    /// <summary>
    /// Document-level content; DocumentPartContent has the same fields but points at
    /// document_part_id instead.
    /// </summary>
    public class DocumentContent
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string uuid { get; set; }
        public int document_id { get; set; }
        public DocumentContentType type { get; set; }
        public DocumentContentSubType sub_type { get; set; }
        public byte[] location { get; set; }
        public int project_revision_id { get; set; }
    }

    public class DocumentPart
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string uuid { get; set; }
        public string external_uuid { get; set; }
        public int document_id { get; set; }
        public DocumentPartType type { get; set; }
        public int created_project_revision_id { get; set; }
    }

    public class DocumentPartContent
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string uuid { get; set; }
        public int document_part_id { get; set; }
        public DocumentContentType type { get; set; }
        public DocumentContentSubType sub_type { get; set; }
        public byte[] location { get; set; }
        public int project_revision_id { get; set; }
    }

    /// <summary>
    /// Keyed by the cloud_fingerprint copied in by the constructor; the other two Fingerprint
    /// fields are not kept and Id stays 0.
    /// </summary>
    public class CloudFileFingerprint {
        [PrimaryKey]
        public long hash { get; set; }
        public int Id { get; set; }

        public CloudFileFingerprint() { }

        public CloudFileFingerprint(Fingerprint fp) { hash = fp.cloud_fingerprint; }
    }

    /// <summary>
    /// Keyed by hash rather than id, so a plain insert of a second row with an existing hash fails
    /// with a primary-key conflict.
    /// </summary>
    public class CloudContent {
        [PrimaryKey]
        public long hash { get; set; }
        public byte[] location { get; set; }
        public int id { get; set; }
        public long fingerprint { get; set; }
        public long cloud_param { get; set; }
    }

    /// <summary>Hashes that identify a cloud file: of its lower-case path (cloud_fingerprint, cloud_param) and of the path as written.</summary>
    public class Fingerprint {
        public long cloud_fingerprint;
        public long cloud_param;
        public long fingerprint;
    }

    /// <summary>
    /// Links a document_id to a location held as bytes.
    /// </summary>
    public class ImportLocal {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public int document_id {get; set;}
        public byte[] location { get; set; }
    }

    /// <summary>
    /// Flattens fields of ProjectRev, Document, DocumentPart and content rows into one object, with
    /// document and part ids side by side.
    /// </summary>
    public class Responce {
        public int number { get; set; }
        public int project_revision_id { get; set; }
        public string branch_folder {get; set;}
        public string author { get; set; }
        public DateTime created { get; set; }
        
        public int id { get; set; }
        public string uuid { get; set; }
        public string external_uuid { get; set; }
        public int created_project_revision_id { get; set; }
        public DocumentType document_type { get; set; }
        public int part_id { get; set; }
        public string part_uuid { get; set; }
        public string part_external_uuid { get; set; }
        public DocumentPartType document_part_type { get; set; }
        public int doc_created_project_revision_id { get; set; }
        public int content_id { get; set; }
        public byte[] location { get; set; }
        public DocumentContentSubType sub_type { get; set; }
        public bool isPart { get; set; }
    }
}
