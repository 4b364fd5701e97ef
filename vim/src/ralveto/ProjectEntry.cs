/*
 * Holds a project entry's name, checksum, file flag and timestamp; Clone returns a shallow member
 * copy.
 */
using System;

namespace ralveto
{
    public class ProjectEntry
    {
        public string Name;
        public long Crc;
        public bool IsFile;

        public DateTime DateTime;

        public object Clone()
        {
            return (ProjectEntry)MemberwiseClone();
        }
    };
}
