/*
 * Builds and parses revision-control names. An instance holds a "name/revision" pair split on '/'.
 * The static helpers join a name to a date, CRC or other text with '|'. The Extract methods cut at
 * the last '|', or at the last '/' if there is no '|'.
 */
using System;

/// <summary>
/// Structure to describer a revision file name: name + version
/// VersionControl.spit returns array of strings split by / : |
/// culture info has to be same as in uvUploadExt.cs SaveRevision
/// </summary>

namespace amazon.lib
{
	public class ProjectFile
	{
        private const char SceneDelimiter = '/';
        private const char Delimiter = '|';

        public string name; // only the file part of the name. 
		public string revision;

		public ProjectFile() {}

		/// <summary>
		/// Null or empty input throws, and so does anything without exactly one '/'. "scene/5"
		/// gives name "scene" and revision "5", while "a/b/c" splits into three parts and is
		/// rejected.
		/// </summary>
		public ProjectFile(string str)  
		{
			if (String.IsNullOrEmpty (str))
				throw new ArgumentException ("Invalid argument to create File for Revision Control!");
			string[] res = str.Split(SceneDelimiter);
			if (res.Length != 2)
				throw new ArgumentException ("Invalid argument to create File for Revision Control!");
			name = res[0];
			revision = res[1];
		}

		public override string ToString ()
		{
			return name + SceneDelimiter + revision;
		}

        public static String MakeNameDate(string name, DateTime date)
        {
            // The "s" format is the sortable yyyy-MM-ddTHH:mm:ss pattern with no time zone.
            return name + Delimiter + date.ToString("s");
        }

        public static String MakeNameCrc(string name, long crc)
        {
            return name + Delimiter + crc;
        }

        public static string Concat(string str, string str2)
        {
            return str + Delimiter + str2;
        }

        /// <summary>
        /// The last '|' takes priority over any '/', so "a/b|c" gives "a/b". Without either
        /// delimiter an ArgumentException is thrown.
        /// </summary>
        public static string ExtractName(string fullName)
        {
            var nameS = fullName.LastIndexOf(Delimiter);
            if (nameS < 0)
            {
                nameS = fullName.LastIndexOf(SceneDelimiter);
                if (nameS < 0)
                    throw new ArgumentException(String.Format(
                        "Invalid argument to get project name for Revision Control: {0}", fullName));
            }
            return fullName.Substring(0, nameS);
        }

        public static string ExtractNameAndSecond(string fullName, out string second)
        {
            var nameS = fullName.LastIndexOf(Delimiter);
            if (nameS < 0)
            {
                nameS = fullName.LastIndexOf(SceneDelimiter);
                if (nameS < 0)
                    throw new ArgumentException(String.Format(
                        "Invalid argument to get project name for Revision Control: {0}", fullName));
            }
            // second is everything after the delimiter; it is empty when the delimiter is the
            // final character.
            second = fullName.Substring(nameS + 1);
            return fullName.Substring(0, nameS);
        }

        public static string ExtractNameAndDate(string fullName, out DateTime date)
        {
            string dateS;
            var name = ExtractNameAndSecond(fullName, out dateS);
            // An unparseable date does not fail; it falls back to the current local time.
            if (!DateTime.TryParse(dateS, out date))
                date = DateTime.Now;
            return name;
        }

    }
}
