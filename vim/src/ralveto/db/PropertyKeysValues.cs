/*
 * One property of an object, each part stored as a string hash.
 */
namespace ralveto.db
{
    public class PropertyKeysValues
    {
        public long Id { get; set; }
        public uint GroupKeyId { get; set; }
        public uint KeyId { get; set; }
        public uint ValueId { get; set; }
    }
}
