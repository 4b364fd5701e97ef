using System;
using System.Linq;
using System.Reflection;           // Assembly
using ralveto;
using ralveto.db;

namespace amazon.lib.db
{
    /// <summary>
    /// Format from Author.to_hash and from Revision.to_hash
    /// </summary>
    [Serializable]
    public class ProjectRevJson
    {
        public ProjectRevJson() { }
        public string uuid { get; set; }
        public int number { get; set; }
        public Author author { get; set; }
        public string created { get; set; }
        /// <summary>
        /// In 4.1 this field means commit notes.
        /// </summary>
        public string notes { get; set; }
        /// <summary>
        /// In 4.1 this field is not used and will be set to null.
        /// </summary>
        public string description { get; set; }
        public string project_version { get; set; }
        public string home_viewpoint_uuid { get; set; }
        public int size { get; set; }
        public int id { get; set; }

        [Serializable]
        public class Author
        {
            public Author() { }
            public int id { get; set; }
            public string fullname { get; set; }
            public string email { get; set; }
            public string avatar { get; set; }

            // 4.1 fields:
            public string firstname { get; set; }
            public string lastname { get; set; }
            public string role { get; set; }
            public bool frozen { get; set; }
        }

        /// <summary>
        /// Converts both Author and date of ProjectRev
        /// </summary>
        public ProjectRev get()
        {
            // Size and id from the server are not copied into ProjectRev.
            var res = new ProjectRev()
            {
                uuid = uuid,
                number = number,
                notes = notes,
                description = description,
                project_version = project_version,
                home_viewpoint_uuid = home_viewpoint_uuid,
            };

            // Only the author's email is kept on ProjectRev; id, names, role and avatar are
            // dropped. A null author leaves the field at its default.
            if (author != null)
                res.author = author.email;

            // A missing or unparseable created string yields DateTime.MinValue rather than an
            // exception, so callers must treat MinValue as "unknown date".
            res.created =  DateTime.MinValue;
            DateTime dt;
            // TryParse uses the current culture, so the same server string can parse differently,
            // or fail, on machines with other regional settings.
            if (created != null && DateTime.TryParse(created, out dt))
                res.created = dt;

            return res;
        }
    }

    [Serializable]
    public class ContentJsonTo // this structure is used to create json to send
    {
        /// <summary>
        /// Outgoing JSON carries the content type as its integer value and the binary location as a
        /// Base64 string.
        /// </summary>
        public ContentJsonTo(ralveto.db.Content row)
        {
            uuid = row.uuid;
            type = (int)row.content_type;
            location = UtilsJson.LocationToString(row.location);
        }
        public ContentJsonTo() { }
        public string uuid { get; set; }
        public int type { get; set; }
        public string location { get; set; }
    }
    [Serializable]
    public class ContentJson : ContentJsonTo // this structure is used in deserialization of answer for Versioning
    {
        public ContentJson() { }
        public string revision_uuid { get; set; } // obsolete parameter
        public int id { get; set; }

        /// <summary>
        /// Converts to Content
        /// </summary>
        public Content get()
        {
            // The integer type is cast straight to ContentType with no range check, so an unknown
            // server value becomes an undefined enum member instead of failing.
            return new Content()
            {
                uuid = uuid,
                content_type = (ContentType)type,
                location = UtilsJson.LocationToBytes(location),
            };
        }
    }

    [Serializable]
    public class DocumentJsonTo // this structure is used to create json to send
    {
        public DocumentJsonTo(Document row)
        {
            uuid = row.uuid;
            external_uuid = row.external_uuid;
            type = (int)row.type;
        }
        public DocumentJsonTo() { }
        public string uuid { get; set; }
        public string external_uuid { get; set; }
        public int type { get; set; }
    }
    [Serializable]
    public class DocumentJson : DocumentJsonTo // this structure is used in deserialization of answer for Versioning
    {
        public DocumentJson() { }
        public string revision_uuid { get; set; }

        /// <summary>
        /// Converts to Document
        /// </summary>
        public Document get()
        {
            // The integer type is cast to DocumentType unchecked, and revision_uuid from the
            // server is not carried into Document.
            return new Document()
            {
                uuid = uuid,
                external_uuid = external_uuid,
                type = (DocumentType)type
            };
        }
    }

    [Serializable]
    public class DocumentContentJsonTo // this structure is used to create json to send
    {
        /// <summary>
        /// document_uuid is passed in separately because the row itself is not read for it; the
        /// parent document must be known by the caller.
        /// </summary>
        public DocumentContentJsonTo(DocumentContent row, string document_uuid)
        {
            uuid = row.uuid;
            type = (int)row.type;
            subtype = (int)row.sub_type;
            this.document_uuid = document_uuid;
            location = UtilsJson.LocationToString(row.location);
        }
        public DocumentContentJsonTo() { }
        public string uuid { get; set; }
        public string document_uuid { get; set; }
        public int type { get; set; }
        public int subtype { get; set; }
        public string location { get; set; }
    }

    [Serializable]
    public class DocumentContentJson : DocumentContentJsonTo // this structure is used in deserialization of answer for Versioning
    {
        public DocumentContentJson() { }
        public string revision_uuid { get; set; }

        /// <summary>
        /// Converts to DocumentContent
        /// </summary>
        public DocumentContent get()
        {
            // type and subtype are cast unchecked, so values outside the enums pass through as
            // undefined members.
            return new DocumentContent()
            {
                uuid = uuid,
                type = (DocumentContentType)type,
                sub_type = (DocumentContentSubType)subtype,
                location = UtilsJson.LocationToBytes(location),
            };
        }
    }

    [Serializable]
    public class DocumentPartJsonTo // this structure is used to create json to send
    {
        /// <summary>
        /// document_uuid comes from the caller, not from the row, so the caller must pass the
        /// owning document's uuid.
        /// </summary>
        public DocumentPartJsonTo(DocumentPart row, string document_uuid)
        {
            uuid = row.uuid;
            external_uuid = row.external_uuid;
            type = (int)row.type;
            this.document_uuid = document_uuid;
        }
        public DocumentPartJsonTo() { }
        public string uuid { get; set; }
        public string external_uuid { get; set; }
        public string document_uuid { get; set; }
        public int type { get; set; }
    }

    [Serializable]
    public class DocumentPartJson : DocumentPartJsonTo // this structure is used in deserialization of answer for Versioning
    {
        public DocumentPartJson() { }
        public string revision_uuid { get; set; }

        /// <summary>
        /// Converts to DocumentPart
        /// </summary>
        public DocumentPart get()
        {
            // The type cast is unchecked and revision_uuid is dropped.
            return new DocumentPart()
            {
                uuid = uuid,
                external_uuid = external_uuid,
                type = (DocumentPartType)type
            };
        }
    }

    [Serializable]
    public class DocumentPartContentJsonTo // this structure is used to create json to send
    {
        /// <summary>
        /// document_part_uuid links this content to its part and must be supplied by the caller.
        /// </summary>
        public DocumentPartContentJsonTo(DocumentPartContent row, string document_part_uuid)
        {
            uuid = row.uuid;
            type = (int)row.type;
            subtype = (int)row.sub_type;
            this.document_part_uuid = document_part_uuid;
            location = UtilsJson.LocationToString(row.location);
        }
        public DocumentPartContentJsonTo() { }
        public string uuid { get; set; }
        public string document_part_uuid { get; set; }
        public int type { get; set; }
        public int subtype { get; set; }
        public string location { get; set; }
    }

    [Serializable]
    public class DocumentPartContentJson : DocumentPartContentJsonTo // this structure is used in deserialization of answer for Versioning
    {
        public DocumentPartContentJson() { }
        public string revision_uuid { get; set; }

        /// <summary>
        /// Converts to DocumentPartContent
        /// </summary>
        public DocumentPartContent get()
        {
            // This reuses DocumentContentType and DocumentContentSubType, the same enums as
            // document content, so part content and document content share one numbering.
            return new DocumentPartContent()
            {
                uuid = uuid,
                type = (DocumentContentType)type,
                sub_type = (DocumentContentSubType)subtype,
                location = UtilsJson.LocationToBytes(location),
            };
        }
    }

    /// <summary>
    /// Base64 round trip for binary locations. Null maps to null in both directions, so a missing
    /// location survives serialization unchanged.
    /// </summary>
    public static class UtilsJson
    {
        public static string LocationToString(byte[] location)
        {
            if (location == null)
                return null;

            return Convert.ToBase64String(location);
        }

        public static byte[] LocationToBytes(string location)
        {
            if (location == null)
                return null;
            // Malformed input is logged and returned as null instead of thrown, so callers cannot
            // tell a bad string from an absent one.
            try
            {
                return Convert.FromBase64String(location);
            }
            catch (Exception x)
            {
                Log.Write(x.ToString());
                return null;
            }
        }
    }
}
