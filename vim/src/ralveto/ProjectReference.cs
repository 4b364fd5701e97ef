/*
 * Identifies a project by an optional bucket name plus a file path, and converts between a
 * .vimproj path and its folder name. A non-empty bucket marks a cloud project, and a non-empty
 * local storage path marks local storage. There are two kinds of equality. Equals and GetHashCode
 * compare bucket and path together, ignoring case and treating null like empty. EqualsCloudOrLocal
 * compares only buckets when either side has one, and paths otherwise.
 */
using System.IO;

namespace ralveto
{
    public class ProjectReference
    {
        /// <summary>
        /// InitialFilePath keeps the path given here, while FilePath can later be reassigned
        /// through its public setter.
        /// </summary>
        public ProjectReference(string bucket_name, string file_path, string localStoragePath = null)
        {
            BucketName = bucket_name;
            InitialFilePath = file_path;
            FilePath = file_path;
            LocalStoragePath = localStoragePath;
        }

        /// <summary>
        /// Local form: the empty bucket makes IsCloudProject false, and LocalStoragePath stays
        /// null.
        /// </summary>
        public ProjectReference(string file_path)
        {
            BucketName = string.Empty;
            InitialFilePath = file_path;
            FilePath = file_path;
        }

        public string BucketName {get; private set;}
        public string LicenseName {get; private set;}
        public string InitialFilePath {get; private set;}
        public string FilePath {get; set;}
        public string LocalStoragePath {get; set;}

        public string FolderName
        {
            get
            {
                return GetFolderName(FilePath);
            }
        }

        /// <summary>
        /// Drops the directory and the extension; for example, a path ending in
        /// projects/site.vimproj gives site, and null or empty input gives null.
        /// </summary>
        public static string GetFolderName(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return null;
            }

            return Path.GetFileNameWithoutExtension(filePath);
        }

        /// <summary>
        /// Inverse of GetFolderName within the working folder: site becomes the working folder
        /// joined with site.vimproj, and null or empty input gives null.
        /// </summary>
        public static string MakeFilePath(string folderName)
        {
            if (string.IsNullOrEmpty(folderName))
            {
                return null;
            }

            return Path.Combine(Utils.GlobalConfig.WorkingFolder, folderName + ".vimproj");
        }

        public override string ToString()
        {
            return string.Format("Id='{0}' [{1}]", this.BucketName, this.FilePath);
        }

        public bool IsCloudProject()
        {
            return !string.IsNullOrEmpty(BucketName);
        }

        public bool IsLocalStorage => !string.IsNullOrEmpty(LocalStoragePath);

        /// <summary>
        /// If either side has a bucket, only buckets are compared. Two references with bucket B and
        /// different paths are equal here, but a bucket against no bucket is not. Without buckets,
        /// paths are compared ignoring case, and two empty paths match.
        /// </summary>
        public bool EqualsCloudOrLocal(ProjectReference other)
        {
            if (other == null)
                return false;
            
            if (other == this) {
                return true;
            }
            
            if (!string.IsNullOrEmpty(BucketName) || !string.IsNullOrEmpty(other.BucketName))
            {
                return string.Equals(BucketName, other.BucketName, System.StringComparison.InvariantCultureIgnoreCase);                 
            }
            else 
            {
                return (string.IsNullOrEmpty(FilePath) && string.IsNullOrEmpty(other.FilePath)) || string.Equals(FilePath, other.FilePath, System.StringComparison.InvariantCultureIgnoreCase);
            }
        }
        
        /// <summary>
        /// Unlike EqualsCloudOrLocal, both bucket and path must match; for example, the same bucket
        /// with different paths gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) {
                return true;
            }
            
            if (!(obj is ProjectReference other))
                return false;
            
            bool bucketMatches = true;
            
            if (!string.IsNullOrEmpty(BucketName) || !string.IsNullOrEmpty(other.BucketName))
            {
                bucketMatches = string.Equals(BucketName, other.BucketName, System.StringComparison.InvariantCultureIgnoreCase);                 
            }

            if (!bucketMatches)
                return false;

            bool filePathMatches = true;
            
            if (!string.IsNullOrEmpty(FilePath) || !string.IsNullOrEmpty(other.FilePath))
            {
                filePathMatches = string.Equals(FilePath, other.FilePath, System.StringComparison.InvariantCultureIgnoreCase);
            }
            
            return filePathMatches;
        }

        /// <summary>
        /// Like Equals, hash codes ignore case and treat null like empty, so equal references
        /// hash alike when used as a dictionary key.
        /// </summary>
        public override int GetHashCode()
        {
            return HashPart(BucketName) + HashPart(FilePath);
        }

        private static int HashPart(string value)
        {
            return System.StringComparer.InvariantCultureIgnoreCase.GetHashCode(value ?? string.Empty);
        }

        /// <summary>
        /// With the bucket null, IsCloudProject becomes false, and because null hashes like empty,
        /// the reference now hashes like a local one with the same path.
        /// </summary>
        public void DetachFromCloud()
        {
            BucketName = null;
        }
    }
}
