/*
 * A sqlite-net row for one import run: its source bucket, folder and CAD file, the project title,
 * a result code with text, and four long timing fields. The database assigns id on insert.
 */
using System;
using SQLite;

namespace ralveto.db
{
    public class Import
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public ImportRecordType type { get; set; }
        public DateTime date { get; set; }
        public string bucketName { get; set; }
        public string folderName { get; set; }
        public string cad_uuid { get; set; }
        public string cad_file_path { get; set; }
        public string project_title { get; set; }
        public int result { get; set; }
        public string result_info { get; set; }
        public string user_info { get; set; }
        public long update_time { get; set; }
        public long export_time { get; set; }
        public long convert_time { get; set; }
        public long commit_time { get; set; }
    }
}
