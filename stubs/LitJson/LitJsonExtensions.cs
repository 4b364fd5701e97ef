// Stand-in for the members the code's modified LitJson copy had beyond the LitJson 0.19.0 package: JsonData.TryGetValue/GetInt/GetString,
// JsonMapper.TryToObject/IsMemberSkiped/SerializerId and JsonReader.ExpectedSymbols, as C# 14 extension members over the package.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LitJson;

// In the global namespace, so that callers which name LitJson types in full (no using LitJson) find the members too.
public static class LitJsonExtensions
{
	extension(JsonData data)
	{
		/// <summary>
		/// The value under key of a JSON object, null for a JSON null; false when data is no object or has no such key.
		/// </summary>
		public bool TryGetValue(string key, out JsonData value)
		{
			value = null;
			if (data == null || !data.IsObject || !data.ContainsKey(key))
				return false;
			value = data[key];
			return true;
		}

		/// <summary>
		/// The value under key as T: an int only from a JSON integer that fits, a bool only from a JSON
		/// bool, a string from any value (numbers and bools in their text, objects and arrays as JSON).
		/// False, with value left default, when the key is missing or the value is not of that kind.
		/// </summary>
		public bool TryGetValue<T>(string key, out T value)
		{
			value = default(T);
			JsonData item;
			if (!data.TryGetValue(key, out item))
				return false;
			object result;
			if (!Convert(item, typeof(T), out result))
				return false;
			value = (T)result;
			return true;
		}

		public int GetInt()
		{
			return ((IJsonWrapper)data).GetInt();
		}

		public string GetString()
		{
			return ((IJsonWrapper)data).GetString();
		}
	}

	static bool Convert(JsonData item, Type type, out object result)
	{
		result = null;
		if (type == typeof(JsonData) || type == typeof(object))
		{
			result = item;
			return true;
		}
		if (type == typeof(string))
		{
			if (item != null)
				result = item.IsObject || item.IsArray ? item.ToJson() : item.IsString ? (string)item : item.ToString();
			return true;
		}
		if (item == null)
			return false;
		if (type == typeof(int))
		{
			if (item.IsInt)
				result = (int)item;
			else if (item.IsLong && (long)item >= int.MinValue && (long)item <= int.MaxValue)
				result = (int)(long)item;
			return result != null;
		}
		if (type == typeof(long))
		{
			if (item.IsInt || item.IsLong)
				result = item.IsInt ? (long)(int)item : (long)item;
			return result != null;
		}
		if (type == typeof(bool))
		{
			if (item.IsBoolean)
				result = (bool)item;
			return result != null;
		}
		if (type == typeof(double) || type == typeof(float))
		{
			if (item.IsDouble || item.IsInt || item.IsLong)
			{
				double d = item.IsDouble ? (double)item : item.IsInt ? (int)item : (long)item;
				result = type == typeof(float) ? (object)(float)d : d;
			}
			return result != null;
		}
		throw new NotSupportedException("JsonData.TryGetValue to " + type);
	}

	static Func<MemberInfo, bool> isMemberSkiped;
	static Func<MemberInfo, Type> serializerId;

	extension(JsonMapper)
	{
		/// <summary>
		/// The object that json maps to as T, or null when it does not map.
		/// </summary>
		public static object TryToObject<T>(string json)
		{
			try
			{
				return JsonMapper.ToObject<T>(json);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Tells which public fields and properties JsonMapper.ToJson leaves out. Setting it applies to every
		/// type in the assemblies that use LitJson, loaded now or later.
		/// </summary>
		public static Func<MemberInfo, bool> IsMemberSkiped
		{
			get { return isMemberSkiped; }
			set
			{
				isMemberSkiped = value;
				if (value != null)
					MemberLists.Install();
			}
		}

		/// <summary>
		/// For a member: the type whose registered exporter writes the member's value (null included), or null
		/// to write it as usual. Setting it applies to every type in the assemblies that use LitJson.
		/// </summary>
		public static Func<MemberInfo, Type> SerializerId
		{
			get { return serializerId; }
			set
			{
				serializerId = value;
				if (value != null)
					MemberLists.Install();
			}
		}
	}

	extension(JsonReader reader)
	{
		/// <summary>
		/// After a failed read: the input symbols (characters such as ',' and the package's token codes) that the
		/// parser would have accepted where it stopped, or null when it stopped at a fixed symbol.
		/// </summary>
		public IDictionary<int, int[]> ExpectedSymbols()
		{
			var table = (IDictionary<int, IDictionary<int, int[]>>)typeof(JsonReader)
				.GetField("parse_table", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			int symbol = (int)typeof(JsonReader).GetField("current_symbol", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(reader);
			IDictionary<int, int[]> expected;
			return table.TryGetValue(symbol, out expected) ? expected : null;
		}
	}

	/// <summary>
	/// Applies IsMemberSkiped and SerializerId to the lists of public fields and properties that the package's
	/// JsonMapper keeps for each type it writes (private in the package): a skipped member is taken out, a member
	/// with a serializer type is replaced by a view of it whose value goes to that type's exporter.
	/// </summary>
	static class MemberLists
	{
		const BindingFlags Private = BindingFlags.Static | BindingFlags.NonPublic;
		static readonly Type mapper = typeof(JsonMapper);
		static bool installed;

		public static void Install()
		{
			lock (mapper)
			{
				if (!installed)
				{
					installed = true;
					AppDomain.CurrentDomain.AssemblyLoad += (sender, args) => Scan(args.LoadedAssembly);
				}
			}
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				Scan(assembly);
		}

		static bool Skip(MemberInfo member)
		{
			Func<MemberInfo, bool> skip = isMemberSkiped;
			return skip != null && skip(member);
		}

		static Type SerializerType(MemberInfo member)
		{
			Func<MemberInfo, Type> id = serializerId;
			return id != null ? id(member) : null;
		}

		static void Scan(Assembly assembly)
		{
			string litJson = mapper.Assembly.GetName().Name;
			if (assembly.IsDynamic || !assembly.GetReferencedAssemblies().Any(name => name.Name == litJson))
				return;
			Type[] types;
			try
			{
				types = assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				types = e.Types.Where(t => t != null).ToArray();
			}
			foreach (Type type in types)
			{
				if (type.ContainsGenericParameters || type.IsInterface || type.IsEnum)
					continue;
				bool any = false;
				try
				{
					any = type.GetProperties().Concat<MemberInfo>(type.GetFields()).Any(m => Skip(m) || SerializerType(m) != null);
				}
				catch (Exception)
				{
					// a type whose members cannot be loaded is never written either
				}
				if (any)
					Apply(type);
			}
		}

		static void Apply(Type type)
		{
			mapper.GetMethod("AddTypeProperties", Private).Invoke(null, new object[] { type });
			var table = (IDictionary)mapper.GetField("type_properties", Private).GetValue(null);
			lock (mapper.GetField("type_properties_lock", Private).GetValue(null))
			{
				var list = (IList)table[type];
				for (int i = list.Count - 1; i >= 0; i--)
				{
					object metadata = list[i];
					FieldInfo infoField = metadata.GetType().GetField("Info");
					var member = (MemberInfo)infoField.GetValue(metadata);
					var view = member as ISerializedMember;
					MemberInfo original = view != null ? view.Original : member;
					Type serializer = SerializerType(original);
					if (Skip(original))
					{
						list.RemoveAt(i);
						continue;
					}
					if (serializer == null && view == null)
						continue;
					MemberInfo replacement = serializer == null ? original
						: original is FieldInfo ? (MemberInfo)new SerializedField((FieldInfo)original, serializer)
						: new SerializedProperty((PropertyInfo)original, serializer);
					infoField.SetValue(metadata, replacement);
					list[i] = metadata;
				}
			}
		}

		/// <summary>
		/// The value of a member that the exporter of Serializer writes.
		/// </summary>
		sealed class SerializedValue
		{
			public object Value;
			public Type Serializer;
		}

		static void Export(SerializedValue value, JsonWriter writer)
		{
			var exporters = (IDictionary)mapper.GetField("custom_exporters_table", Private).GetValue(null);
			var exporter = exporters.Contains(value.Serializer) ? (Delegate)exporters[value.Serializer] : null;
			if (exporter != null)
				exporter.DynamicInvoke(value.Value, writer);
			else
				JsonMapper.ToJson(value.Value, writer);
		}

		static object Wrap(object value, Type serializer)
		{
			// registered again for each value, since JsonMapper.UnregisterExporters drops it
			JsonMapper.RegisterExporter<SerializedValue>(Export);
			return new SerializedValue { Value = value, Serializer = serializer };
		}

		interface ISerializedMember
		{
			MemberInfo Original { get; }
		}

		sealed class SerializedField : FieldInfo, ISerializedMember
		{
			readonly FieldInfo inner;
			readonly Type serializer;

			public SerializedField(FieldInfo inner, Type serializer)
			{
				this.inner = inner;
				this.serializer = serializer;
			}

			public MemberInfo Original { get { return inner; } }
			public override object GetValue(object obj) { return Wrap(inner.GetValue(obj), serializer); }
			public override void SetValue(object obj, object value, BindingFlags invokeAttr, Binder binder, System.Globalization.CultureInfo culture) { inner.SetValue(obj, value, invokeAttr, binder, culture); }
			public override FieldAttributes Attributes { get { return inner.Attributes; } }
			public override RuntimeFieldHandle FieldHandle { get { return inner.FieldHandle; } }
			public override Type FieldType { get { return inner.FieldType; } }
			public override Type DeclaringType { get { return inner.DeclaringType; } }
			public override string Name { get { return inner.Name; } }
			public override Type ReflectedType { get { return inner.ReflectedType; } }
			public override object[] GetCustomAttributes(bool inherit) { return inner.GetCustomAttributes(inherit); }
			public override object[] GetCustomAttributes(Type attributeType, bool inherit) { return inner.GetCustomAttributes(attributeType, inherit); }
			public override bool IsDefined(Type attributeType, bool inherit) { return inner.IsDefined(attributeType, inherit); }
		}

		sealed class SerializedProperty : PropertyInfo, ISerializedMember
		{
			readonly PropertyInfo inner;
			readonly Type serializer;

			public SerializedProperty(PropertyInfo inner, Type serializer)
			{
				this.inner = inner;
				this.serializer = serializer;
			}

			public MemberInfo Original { get { return inner; } }
			public override object GetValue(object obj, BindingFlags invokeAttr, Binder binder, object[] index, System.Globalization.CultureInfo culture) { return Wrap(inner.GetValue(obj, invokeAttr, binder, index, culture), serializer); }
			public override void SetValue(object obj, object value, BindingFlags invokeAttr, Binder binder, object[] index, System.Globalization.CultureInfo culture) { inner.SetValue(obj, value, invokeAttr, binder, index, culture); }
			public override PropertyAttributes Attributes { get { return inner.Attributes; } }
			public override bool CanRead { get { return inner.CanRead; } }
			public override bool CanWrite { get { return inner.CanWrite; } }
			public override Type PropertyType { get { return inner.PropertyType; } }
			public override Type DeclaringType { get { return inner.DeclaringType; } }
			public override string Name { get { return inner.Name; } }
			public override Type ReflectedType { get { return inner.ReflectedType; } }
			public override MethodInfo[] GetAccessors(bool nonPublic) { return inner.GetAccessors(nonPublic); }
			public override MethodInfo GetGetMethod(bool nonPublic) { return inner.GetGetMethod(nonPublic); }
			public override MethodInfo GetSetMethod(bool nonPublic) { return inner.GetSetMethod(nonPublic); }
			public override ParameterInfo[] GetIndexParameters() { return inner.GetIndexParameters(); }
			public override object[] GetCustomAttributes(bool inherit) { return inner.GetCustomAttributes(inherit); }
			public override object[] GetCustomAttributes(Type attributeType, bool inherit) { return inner.GetCustomAttributes(attributeType, inherit); }
			public override bool IsDefined(Type attributeType, bool inherit) { return inner.IsDefined(attributeType, inherit); }
		}
	}
}
