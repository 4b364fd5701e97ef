using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ViewerStart
{
	/// <summary>
	/// Reads the scripts' compiled code for what the scene's layout gave them: the components a script reads from its own
	/// object, the fields its code fills itself, the subtypes it casts its fields to.
	/// </summary>
	static class ScriptCode
	{
		const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		static readonly Dictionary<short, OpCode> opCodes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
			.Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);

		struct Instruction
		{
			public OpCode Op;
			public int Operand;
		}

		/// <summary>The method's instructions, each with its 4-byte operand (a token) or its short one.</summary>
		static List<Instruction> Instructions(MethodBase method)
		{
			var list = new List<Instruction>();
			MethodBody body = method.GetMethodBody();
			byte[] il = body == null ? new byte[0] : body.GetILAsByteArray();
			for (int i = 0; i < il.Length;)
			{
				short value = il[i] == 0xFE ? unchecked((short)(0xFE00 | il[i + 1])) : il[i];
				i += il[i] == 0xFE ? 2 : 1;
				OpCode op = opCodes[value];
				int size;
				switch (op.OperandType)
				{
					case OperandType.InlineNone: size = 0; break;
					case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: size = 1; break;
					case OperandType.InlineVar: size = 2; break;
					case OperandType.InlineI8: case OperandType.InlineR: size = 8; break;
					case OperandType.InlineSwitch: size = 4 + 4 * BitConverter.ToInt32(il, i); break;
					default: size = 4; break;
				}
				list.Add(new Instruction { Op = op, Operand = size == 4 ? BitConverter.ToInt32(il, i) : size == 1 ? il[i] : size == 2 ? BitConverter.ToUInt16(il, i) : 0 });
				i += size;
			}
			return list;
		}

		/// <summary>The methods of a class with those of its iterators and lambdas (nested compiler classes).</summary>
		static IEnumerable<MethodBase> Code(Type type)
		{
			return type.GetMethods(Declared).Cast<MethodBase>().Concat(type.GetConstructors(Declared))
				.Concat(type.GetNestedTypes(BindingFlags.NonPublic).Where(n => n.Name.StartsWith("<")).SelectMany(n => n.GetMethods(Declared)));
		}

		static T Resolve<T>(Func<int, Type[], Type[], T> resolve, MethodBase method, int token) where T : class
		{
			try
			{
				return resolve(token, method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null,
					method.IsGenericMethod ? method.GetGenericArguments() : null);
			}
			catch (Exception)
			{
				return null;
			}
		}

		static MethodBase Called(MethodBase method, Instruction ins)
		{
			return ins.Op == OpCodes.Call || ins.Op == OpCodes.Callvirt ? Resolve(method.Module.ResolveMethod, method, ins.Operand) : null;
		}

		static FieldInfo Field(MethodBase method, Instruction ins)
		{
			return Resolve(method.Module.ResolveField, method, ins.Operand);
		}

		static readonly Dictionary<Type, List<Type>> ownComponents = new Dictionary<Type, List<Type>>();

		/// <summary>
		/// What a script reads from its own object (this.GetComponent&lt;T&gt;(), GetComponentInChildren&lt;T&gt;(),
		/// gameObject.GetComponent&lt;T&gt;(), its transform as a RectTransform) or requires ([RequireComponent]): in the scene it sat on an object that had them.
		/// The most derived types come first, so that one component serves the script's reads of its base types.
		/// </summary>
		public static List<Type> OwnComponents(Type script)
		{
			List<Type> found;
			if (ownComponents.TryGetValue(script, out found))
				return found;
			found = new List<Type>();
			foreach (RequireComponent req in script.GetCustomAttributes(typeof(RequireComponent), true))
				found.AddRange(new[] { req.m_Type0, req.m_Type1, req.m_Type2 }.Where(t => t != null));
			for (Type type = script; type != null && type.Assembly == script.Assembly; type = type.BaseType)
				foreach (MethodBase method in Code(type))
				{
					List<Instruction> code = Instructions(method);
					bool nested = method.DeclaringType != type;
					for (int i = 1; i < code.Count; i++)
					{
						if (code[i].Op == OpCodes.Isinst || code[i].Op == OpCodes.Castclass)
						{
							if (Resolve(method.Module.ResolveType, method, code[i].Operand) == typeof(RectTransform))
								found.Add(typeof(RectTransform));
							continue;
						}
						var called = Called(method, code[i]) as MethodInfo;
						if (called == null || called.Name != "GetComponent" && called.Name != "GetComponentInChildren" || !called.IsGenericMethod)
							continue;
						// the receiver: this (ldarg.0), this.<>4__this in an iterator or lambda, or this.gameObject / this.transform
						Instruction before = code[i - 1];
						MethodBase getter = Called(method, before);
						bool own = !nested && before.Op == OpCodes.Ldarg_0
							|| i >= 2 && code[i - 2].Op == OpCodes.Ldarg_0 && (nested && before.Op == OpCodes.Ldfld && Field(method, before)?.Name.EndsWith("__this") == true
								|| !nested && getter != null && (getter.Name == "get_gameObject" || getter.Name == "get_transform"));
						Type wanted = called.GetGenericArguments()[0];
						if (own && !wanted.IsGenericParameter)
							found.Add(wanted);
					}
				}
			found = found.Where(t => typeof(Component).IsAssignableFrom(t)).Distinct().ToList();
			found.Sort((a, b) => Depth(b).CompareTo(Depth(a)));
			ownComponents[script] = found;
			return found;
		}

		static int Depth(Type type)
		{
			int depth = 0;
			for (; type != null; type = type.BaseType)
				depth++;
			return depth;
		}

		/// <summary>
		/// What a class's code does with fields: those it sets itself after finding them null (Filled), those it looks up on
		/// its own object (Lookups: GetComponent or GetComponentInChildren with the type), the subtypes it casts them to, the
		/// fixed indexes it reads arrays at.
		/// </summary>
		public class FieldUses
		{
			public readonly HashSet<FieldInfo> Filled = new HashSet<FieldInfo>();
			public readonly Dictionary<FieldInfo, MethodInfo> Lookups = new Dictionary<FieldInfo, MethodInfo>();
			public readonly Dictionary<FieldInfo, Type> Casts = new Dictionary<FieldInfo, Type>();
			/// <summary>Array fields read at fixed indexes (borders[0], array[array.Length - 1], textures.Length - 1 as a range): the scene's array held that many elements.</summary>
			public readonly Dictionary<FieldInfo, int> Lengths = new Dictionary<FieldInfo, int>();
			/// <summary>Radio groups whose selection the code sets from an enum (group.SelectedItemId = (int)mode): their items are its values.</summary>
			public readonly Dictionary<FieldInfo, Type> ItemIds = new Dictionary<FieldInfo, Type>();
		}

		static readonly Dictionary<Type, FieldUses> fieldUses = new Dictionary<Type, FieldUses>();

		/// <summary>
		/// Reads a class's code for if (field == null) field = ... (the scene left such a field empty) and for (field as T)
		/// or (T)field (the scene held a T there).
		/// </summary>
		public static FieldUses UsesOf(Type type)
		{
			FieldUses uses;
			if (fieldUses.TryGetValue(type, out uses))
				return uses;
			uses = new FieldUses();
			var stored = new HashSet<FieldInfo>();
			foreach (MethodBase method in Code(type))
			{
				List<Instruction> code = Instructions(method);
				for (int i = 2, after = 0; i < code.Count; i++)
				{
					var set = Called(method, code[i]);
					if (set == null || set.Name != "set_SelectedItemId")
						continue;
					int from = after;
					after = i + 1;
					// the value: a field, a call's result or a parameter of an enum type; the group: the field loaded before it
					int arg = Local(code[i - 1], "Ldarg") - (method.IsStatic ? 0 : 1);
					Type value = code[i - 1].Op == OpCodes.Ldfld ? Field(method, code[i - 1])?.FieldType : (Called(method, code[i - 1]) as MethodInfo)?.ReturnType
						?? (arg >= 0 && arg < method.GetParameters().Length ? method.GetParameters()[arg].ParameterType : null);
					int at = code.FindLastIndex(i - 2, i - 1 - from, c => c.Op == OpCodes.Ldfld && set.DeclaringType.IsAssignableFrom(Field(method, c)?.FieldType ?? typeof(void)));
					if (value != null && value.IsEnum && at >= 0)
						uses.ItemIds[Field(method, code[at])] = value;
				}
				for (int i = 0; i + 2 < code.Count; i++)
				{
					MethodInfo lookup = code[i].Op == OpCodes.Stfld ? LookupOnOwnObject(method, code, i) : null;
					if (lookup != null)
						uses.Lookups[Field(method, code[i])] = lookup;
					else if (code[i].Op == OpCodes.Stfld)
						stored.Add(Field(method, code[i]));
					if (code[i].Op != OpCodes.Ldfld)
						continue;
					if (code[i + 1].Op == OpCodes.Ldnull && Called(method, code[i + 2])?.Name == "op_Equality")
						uses.Filled.Add(Field(method, code[i]));
					string index = code[i + 1].Op.Name;
					// array.Length - 1 as its last index reads one element at least, as a range two; array.Length as a range (Mathf.Repeat(t, textures.Length)), one
					int last = code[i + 1].Op == OpCodes.Ldlen ? code.FindIndex(i + 2, Math.Min(2, code.Count - i - 2), c => c.Op != OpCodes.Conv_I4) : -1;
					bool lastIndex = last > 0 && last + 1 < code.Count && (code[last].Op == OpCodes.Ldc_I4_1 && code[last + 1].Op == OpCodes.Sub || code[last].Op == OpCodes.Conv_R4 && Called(method, code[last + 1])?.Name == "Repeat");
					if ((lastIndex || index.StartsWith("ldc.i4") && code[i + 2].Op.Name.StartsWith("ldelem")) && Field(method, code[i]) is FieldInfo array && array != null)
					{
						int at = lastIndex ? (code[last].Op == OpCodes.Conv_R4 || last + 2 < code.Count && code[last + 2].Op.Name.StartsWith("ldelem") ? 0 : 1) : index == "ldc.i4" || index == "ldc.i4.s" ? code[i + 1].Operand : index == "ldc.i4.m1" ? -1 : index[index.Length - 1] - '0';
						int length;
						uses.Lengths.TryGetValue(array, out length);
						uses.Lengths[array] = Math.Max(length, at + 1);
					}
					if (code[i + 1].Op == OpCodes.Isinst || code[i + 1].Op == OpCodes.Castclass)
					{
						FieldInfo field = Field(method, code[i]);
						Type cast = Resolve(method.Module.ResolveType, method, code[i + 1].Operand);
						if (field != null && cast != null && field.FieldType.IsAssignableFrom(cast) && !cast.IsAbstract)
							uses.Casts[field] = cast;
					}
				}
			}
			uses.Filled.IntersectWith(stored);
			fieldUses[type] = uses;
			return uses;
		}

		/// <summary>
		/// The element whose enabled flag a script's Visible property reads (get { return container.enabled; }): the
		/// script shows and hides it, and the scene held it hidden until then.
		/// </summary>
		public static FieldInfo ShownElement(Type script)
		{
			for (Type type = script; type != null && type.Assembly == script.Assembly; type = type.BaseType)
			{
				MethodInfo getter = type.GetProperty("Visible", Declared)?.GetGetMethod(true);
				if (getter == null)
					continue;
				List<Instruction> code = Instructions(getter);
				for (int i = 2; i < code.Count; i++)
					if (code[i - 2].Op == OpCodes.Ldarg_0 && code[i - 1].Op == OpCodes.Ldfld && Called(getter, code[i])?.Name == "get_enabled")
						return Field(getter, code[i - 1]);
				return null;
			}
			return null;
		}

		static readonly Dictionary<Type, Dictionary<FieldInfo, List<Type>>> prefabReads = new Dictionary<Type, Dictionary<FieldInfo, List<Type>>>();

		/// <summary>
		/// The components a class reads from the copies of its prefab fields: Instantiate(prefab) kept in a local or a
		/// field, then GetComponent&lt;T&gt;() (or InChildren) on it. The blank prefab carries them.
		/// </summary>
		public static Dictionary<FieldInfo, List<Type>> PrefabReads(Type type)
		{
			Dictionary<FieldInfo, List<Type>> reads;
			if (prefabReads.TryGetValue(type, out reads))
				return reads;
			reads = new Dictionary<FieldInfo, List<Type>>();
			var copyFields = new Dictionary<FieldInfo, FieldInfo>();
			var methods = Code(type).Select(m => new KeyValuePair<MethodBase, List<Instruction>>(m, Instructions(m))).ToList();
			foreach (bool readPass in new[] { false, true })
				foreach (var method in methods)
				{
					List<Instruction> code = method.Value;
					var copyLocals = new Dictionary<int, FieldInfo>();
					for (int i = 0; i < code.Count; i++)
					{
						FieldInfo prefab = null;
						int local = Local(code[i], "Ldloc");
						if (local >= 0)
							copyLocals.TryGetValue(local, out prefab);
						else if (code[i].Op == OpCodes.Ldfld && Field(method.Key, code[i]) is FieldInfo held && held != null)
						{
							if (!copyFields.TryGetValue(held, out prefab) && held.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0)
							{
								// Instantiate(prefab ...) stored in a local or a field
								int call = code.FindIndex(i + 1, Math.Min(8, code.Count - i - 1), c => Called(method.Key, c)?.Name == "Instantiate");
								int store = call < 0 ? -1 : call + 1 < code.Count && (code[call + 1].Op == OpCodes.Castclass || code[call + 1].Op == OpCodes.Isinst) ? call + 2 : call + 1;
								if (store > 0 && store < code.Count && Local(code[store], "Stloc") >= 0)
									copyLocals[Local(code[store], "Stloc")] = held;
								else if (store > 0 && store < code.Count && code[store].Op == OpCodes.Stfld)
									copyFields[Field(method.Key, code[store])] = held;
								continue;
							}
						}
						if (prefab == null || !readPass || i + 1 >= code.Count)
							continue;
						var called = Called(method.Key, code[i + 1]) as MethodInfo;
						if (called != null && called.Name == "get_gameObject" && i + 2 < code.Count)
							called = Called(method.Key, code[i + 2]) as MethodInfo;
						if (called != null && called.IsGenericMethod && called.Name.StartsWith("GetComponent"))
						{
							if (!reads.ContainsKey(prefab))
								reads[prefab] = new List<Type>();
							Type wanted = called.GetGenericArguments()[0];
							// in a generic helper (CreateItem<T>) the types that the class's calls of it give
							reads[prefab].AddRange(!wanted.IsGenericParameter ? new[] { wanted } : wanted.DeclaringMethod == null ? new Type[0]
								: methods.SelectMany(m => m.Value.Select(c => Called(m.Key, c) as MethodInfo))
									.Where(c => c != null && c.IsGenericMethod && c.MetadataToken == method.Key.MetadataToken)
									.Select(c => c.GetGenericArguments()[wanted.GenericParameterPosition]).Where(t => !t.IsGenericParameter));
						}
					}
				}
			prefabReads[type] = reads;
			return reads;
		}

		/// <summary>The local a ldloc or stloc instruction names (-1 for other instructions).</summary>
		static int Local(Instruction ins, string kind)
		{
			string name = ins.Op.Name;
			if (!name.StartsWith(kind.ToLowerInvariant()) || name.StartsWith(kind.ToLowerInvariant() + "a"))
				return -1;
			return name.Length > kind.Length + 1 && char.IsDigit(name[kind.Length + 1]) ? name[kind.Length + 1] - '0' : ins.Operand;
		}

		/// <summary>The GetComponent or GetComponentInChildren call on this (or this.gameObject) whose result code[at] stores.</summary>
		static MethodInfo LookupOnOwnObject(MethodBase method, List<Instruction> code, int at)
		{
			var called = at >= 2 ? Called(method, code[at - 1]) as MethodInfo : null;
			if (called == null || !called.IsGenericMethod || called.Name != "GetComponent" && called.Name != "GetComponentInChildren")
				return null;
			MethodBase getter = Called(method, code[at - 2]);
			bool own = code[at - 2].Op == OpCodes.Ldarg_0 || getter != null && getter.Name == "get_gameObject" && at >= 3 && code[at - 3].Op == OpCodes.Ldarg_0;
			return own ? called : null;
		}
	}
}
