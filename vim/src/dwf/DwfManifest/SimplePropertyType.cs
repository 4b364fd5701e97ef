using System.Xml;

namespace dwf.DwfManifest
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="DWF-Manifest:6.0")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    public enum SimplePropertyType
    {
        @string,
        boolean,
        uriReference,
        timeDuration,
        timeInstant,
        date,
        month,
        year,
        century,
        recurringDate,
        recurringDay,
        @float,
        @double,
        @long,
        @int,
        @short,
        @byte,
        unsignedLong,
        unsginedInt,
        unsignedShort,
        unsignedByte,
        stringList,
        doubleList,
        longList,
    }
}
