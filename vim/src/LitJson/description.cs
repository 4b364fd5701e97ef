using System;

using SType = System.Type;

namespace LitJson
{
    /// <summary>
    /// Where a JSON writer currently stands.
    /// </summary>
    internal enum Condition
    {
        InArray,
        InObject,
        NotAProperty,
        Property,
        Value
    }

    // Serialize the given object from the give type, to Json
    internal delegate void ExporterFunc( object obj, JsonWriter writer );
    /// <summary>
    /// Writes one value of type T through the writer.
    /// </summary>
    public delegate void ExporterFunc<T>( T obj, JsonWriter writer );
}
