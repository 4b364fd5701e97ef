using SQLite;

namespace amazon.lib.db
{
    /// <summary>
    /// A file the server stores for a committed revision (the 3.19 scene): its storage folder,
    /// hash and mime type, written after a commit.
    /// </summary>
    public class FileStorage
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string dir { get; set; }
        public string hash { get; set; }
        public string mime_type { get; set; }
    }
}
