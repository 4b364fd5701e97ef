using System;
using System.Reflection;

using SType = System.Type;

namespace LitJson
{
	/// <summary>
	/// Reflection data for one member being mapped to or from JSON; IsField tells a field from a
	/// property.
	/// </summary>
	internal struct PropertyMetadata {
		public MemberInfo Info;
		public bool       IsField;
		public SType Type;
		public SType SerializerId;
	}

	/// <summary>
    /// Callback to fetch <TObj> from JSON data
    /// </summary>
	internal delegate object ImporterFunc(object input);
    /// <summary>
    /// Converts a value read from JSON into the target type.
    /// </summary>
    public delegate TValue ImporterFunc<TJson, TValue>(TJson input);
}
