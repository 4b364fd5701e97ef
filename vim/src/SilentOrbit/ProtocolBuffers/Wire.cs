namespace SilentOrbit.ProtocolBuffers
{
    /// <summary>
    ///     Google protocol buffer wire types
    /// </summary>
    /// <see cref="http://code.google.com/intl/sv-SE/apis/protocolbuffers/docs/encoding.html" />
    public enum Wire
    {
        /// <summary>
        /// Values are fixed by the protocol buffer encoding; 3 and 4 are not listed here.
        /// </summary>
        Varint = 0,
        Fixed64 = 1,
        LengthDelimited = 2,
        Fixed32 = 5
    }
}
