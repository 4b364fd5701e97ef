/*
 * Stores the bucket, folder and CAD file that a project is linked to.
 */
using System;
using SQLite;

namespace ralveto.db
{
    public class ProjectLink
    {
        [AutoIncrement, PrimaryKey]
        public int id { get; set; }
        public string bucketName { get; set; }
        public string folderName { get; set; }
        public string cad_id { get; set; }
        public string cad_file_path { get; set; }

        /// <summary>
        /// Lower-cases folderName and cad_file_path with the invariant culture, so values differing
        /// only in case become equal; null or empty values stay as they are.
        /// </summary>
        public void Normalise()
        {
            if (!string.IsNullOrEmpty(folderName))
                folderName = folderName.ToLowerInvariant();

            if (!string.IsNullOrEmpty(cad_file_path))
                cad_file_path = cad_file_path.ToLowerInvariant();
        }
    }
}
