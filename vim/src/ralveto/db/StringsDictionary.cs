/*
 * Maps a 32-bit string hash, the primary key, to its text.
 */
using SQLite;

namespace ralveto.db
{
    public class StringsDictionary
    {
        [PrimaryKey]
        public uint Id { get; set; }
        public string Value { get; set; }
    }
}
