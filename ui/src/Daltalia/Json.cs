/*
 * Reads and writes JSON through JsonFx, with converters that turn Unity's Vector2, Vector3 and
 * Quaternion into objects with named float fields and back. Deserialize and Serialize each build
 * their own reader or writer settings on every call and register the same three converters, so
 * both directions use the same field names. The generic Deserialize is a cast over the Type-based
 * one.
 */
using Pathfinding.Serialization.JsonFx;
namespace Daltalia
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    public static class Json
    {
        /// <summary>
        /// Writes a Quaternion as an object with x, y, z and w; for example, the identity rotation
        /// becomes x=0, y=0, z=0, w=1.
        /// </summary>
        public class UnityEngineQuaternionConverter : JsonConverter
        {
            public override bool CanConvert(Type t)
            {
                return t == typeof(Quaternion);
            }       

            public override Dictionary<string, object> WriteJson(Type type, object value)
            {
                Quaternion data = (Quaternion)value;
                return new Dictionary<string, object> { { "x", data.x }, { "y", data.y }, { "z", data.z }, { "w", data.w } };
            }

            /// <summary>
            /// All four keys must be present, because the dictionary indexer throws
            /// KeyNotFoundException for a missing one. CastFloat turns whatever numeric value the
            /// reader produced into the float the constructor needs.
            /// </summary>
            public override object ReadJson(Type type, Dictionary<string, object> value)
            {
                var x = base.CastFloat(value["x"]);
                var y = base.CastFloat(value["y"]);
                var z = base.CastFloat(value["z"]);
                var w = base.CastFloat(value["w"]);
                return new Quaternion(x, y, z, w);
            }
        }
        public class UnityEngineVector3Converter : JsonConverter
        {
            public override bool CanConvert(Type t)
            {
                return t == typeof(Vector3);
            }       

            public override Dictionary<string, object> WriteJson(Type type, object value)
            {
                // For example, Vector3(1, 2, 3) becomes {"x":1,"y":2,"z":3}.
                Vector3 data = (Vector3)value;
                return new Dictionary<string, object> { { "x", data.x }, { "y", data.y }, { "z", data.z } };
            }

            public override object ReadJson(Type type, Dictionary<string, object> value)
            {
                var x = base.CastFloat(value["x"]);
                var y = base.CastFloat(value["y"]);
                var z = base.CastFloat(value["z"]);
                return new Vector3(x, y, z);
            }
        }   
        /// <summary>
        /// Follows the same pattern with only x and y. When reading, any other keys in the object,
        /// such as a z, are ignored.
        /// </summary>
        public class UnityEngineVector2Converter : JsonConverter
        {
            public override bool CanConvert(Type t)
            {
                return t == typeof(Vector2);
            }       

            public override Dictionary<string, object> WriteJson(Type type, object value)
            {
                Vector2 data = (Vector2)value;
                return new Dictionary<string, object> { { "x", data.x }, { "y", data.y } };
            }

            public override object ReadJson(Type type, Dictionary<string, object> value)
            {
                var x = base.CastFloat(value["x"]);
                var y = base.CastFloat(value["y"]);
                return new Vector2(x, y);
            }
        }

        /// <summary>
        /// Casts or unboxes the object returned by the Type-based overload. A result of another
        /// type throws at this cast.
        /// </summary>
        public static T Deserialize<T>(string value)
        {
            return (T)Json.Deserialize(value, typeof(T));
        }
        
        public static object Deserialize(string value, Type type)
        {
            // Each call gets fresh settings and converter instances, so nothing carries over
            // between reads.
            var settings = new JsonReaderSettings();
            settings.AddTypeConverter(new UnityEngineVector3Converter());
            settings.AddTypeConverter(new UnityEngineVector2Converter());
            settings.AddTypeConverter(new UnityEngineQuaternionConverter());
            var reader = new JsonDataReader(settings);
            var str = new System.IO.StringReader(value);
            return reader.Deserialize(str, type);
        }
        
        /// <summary>
        /// The same three converters are registered for writing, so Unity types are written as
        /// plain objects with named float fields.
        /// </summary>
        public static string Serialize(object value, bool prettyPrint)
        {
            var config = new JsonWriterSettings { PrettyPrint = prettyPrint };
            config.AddTypeConverter(new UnityEngineVector3Converter());
            config.AddTypeConverter(new UnityEngineVector2Converter());
            config.AddTypeConverter(new UnityEngineQuaternionConverter());
            var writer = new JsonDataWriter(config);
            var sb = new System.IO.StringWriter();
            writer.Serialize(sb, value);
            return sb.ToString();
        }
    }
}
