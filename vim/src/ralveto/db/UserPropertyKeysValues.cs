/*
 * A property row keyed by Guid text, with its parts stored as hashes.
 */
using System;
using SQLite;

namespace ralveto.db
{
    public class UserPropertyKeysValues
    {
        public string Guid { get; set; }
        public uint GroupKeyId { get; set; }
        public uint KeyId { get; set; }
        public uint ValueId { get; set; }
    }
}
