// Stand-in for the JSON reader/writer JsonFx (the copy an engine asset ships under Pathfinding.Serialization.JsonFx): the reader, writer,
// settings and type converters that the localization uses, with the work handed to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pathfinding.Serialization.JsonFx
{
	/// <summary>Converts one type to and from a JSON object given as a name/value dictionary.</summary>
	public abstract class JsonConverter
	{
		public abstract bool CanConvert(Type t);

		public abstract Dictionary<string, object> WriteJson(Type type, object value);

		public abstract object ReadJson(Type type, Dictionary<string, object> value);

		/// <summary>A number the reader produced (integer or floating point) as a float.</summary>
		protected float CastFloat(object o)
		{
			return o == null ? 0f : Convert.ToSingle(o, CultureInfo.InvariantCulture);
		}

		/// <summary>The converter in the form the JSON package calls.</summary>
		internal Newtonsoft.Json.JsonConverter Adapter()
		{
			return new ConverterAdapter(this);
		}

		private sealed class ConverterAdapter : Newtonsoft.Json.JsonConverter
		{
			private readonly JsonConverter inner;

			public ConverterAdapter(JsonConverter inner)
			{
				this.inner = inner;
			}

			public override bool CanConvert(Type objectType)
			{
				return inner.CanConvert(objectType);
			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				if (reader.TokenType == JsonToken.Null)
				{
					return existingValue;
				}
				JObject json = JObject.Load(reader);
				Dictionary<string, object> values = new Dictionary<string, object>();
				foreach (JProperty property in json.Properties())
				{
					JValue plain = property.Value as JValue;
					values[property.Name] = plain != null ? plain.Value : property.Value.ToObject<object>();
				}
				return inner.ReadJson(objectType, values);
			}

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				serializer.Serialize(writer, inner.WriteJson(value.GetType(), value));
			}
		}
	}

	public class JsonReaderSettings
	{
		internal readonly List<JsonConverter> converters = new List<JsonConverter>();

		public void AddTypeConverter(JsonConverter converter)
		{
			converters.Add(converter);
		}
	}

	public class JsonWriterSettings
	{
		internal readonly List<JsonConverter> converters = new List<JsonConverter>();

		public bool PrettyPrint { get; set; }

		public void AddTypeConverter(JsonConverter converter)
		{
			converters.Add(converter);
		}
	}

	/// <summary>Reads JSON text into an object of a given type (its public fields and properties).</summary>
	public class JsonDataReader
	{
		private readonly JsonSerializer serializer;

		public JsonDataReader(JsonReaderSettings settings)
		{
			serializer = new JsonSerializer();
			foreach (JsonConverter converter in settings.converters)
			{
				serializer.Converters.Add(converter.Adapter());
			}
		}

		public object Deserialize(TextReader input, Type type)
		{
			using (JsonTextReader reader = new JsonTextReader(input))
			{
				return serializer.Deserialize(reader, type);
			}
		}
	}

	/// <summary>Writes an object's public fields and properties as JSON text.</summary>
	public class JsonDataWriter
	{
		private readonly JsonSerializer serializer;

		public JsonDataWriter(JsonWriterSettings settings)
		{
			serializer = new JsonSerializer
			{
				Formatting = settings.PrettyPrint ? Formatting.Indented : Formatting.None,
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore
			};
			foreach (JsonConverter converter in settings.converters)
			{
				serializer.Converters.Add(converter.Adapter());
			}
		}

		public void Serialize(TextWriter output, object value)
		{
			serializer.Serialize(output, value);
		}
	}
}
