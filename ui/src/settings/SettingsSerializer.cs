using System;
using UnityEngine;

namespace settings
{
	public sealed class NonSerializedPropertyAttribute : Attribute
	{
	}

	public sealed class PlayerPerfsKeyAttribute : Attribute
	{
		public PlayerPerfsKeyAttribute(string key)
		{
			Key = key;
		}

		public string Key { get; private set; }
	}

	/// <summary>
	/// This class represents a serializer using the Unity Player Preferences.
	/// </summary>
	public static class SettingsSerializer
	{
		/// <summary>
		/// Supported types are float, int, string, bool and enums. Bools are stored as 1 or 0, and
		/// enums as their int value. Any other type is only logged and nothing is written.
		/// </summary>
		static void SetPref(string key, Type type, object value)
		{
			if (type == typeof(float))
				PlayerPrefs.SetFloat(key, (float)value);
			else if (type == typeof(int))
				PlayerPrefs.SetInt(key, (int)value);
			else if (type == typeof(string))
				PlayerPrefs.SetString(key, value as string);
			else if (type == typeof(bool))
				PlayerPrefs.SetInt(key, ((bool)value) ? 1 : 0);
			else if (type.IsEnum)
				PlayerPrefs.SetInt(key, (int)value);
			else
				DebugConsole.LogError(String.Format("Unknown type '{0}' to store in PlayerPrefs", type));
		}

		static object GetPref(string key, Type type)
		{
			// A missing key returns null, which Load treats as "keep the current field value".
			if (!PlayerPrefs.HasKey(key))
				return null;

			if (type == typeof(float))
				return PlayerPrefs.GetFloat(key);
			if (type == typeof(int))
				return PlayerPrefs.GetInt(key);
			if (type == typeof(string))
				return PlayerPrefs.GetString(key);
			// Only a stored 1 reads back as true; any other int reads as false.
			if (type == typeof(bool))
				return PlayerPrefs.GetInt(key) == 1;
			// Enums come back as a boxed int, not as the enum type, so SetFieldValue has to accept
			// an int for an enum field.
			if (type.IsEnum)
				return PlayerPrefs.GetInt(key);

			DebugConsole.LogError(String.Format("Unknown type '{0}' to get from PlayerPrefs", type));
			return null;
		}


		/// <summary>
		/// Save an instance to the Unity player preferences.
		/// Each serializable field is saved.
		/// </summary>
		/// <param name='instance'>
		/// The instance to save.
		/// </param>
		public static void Save <T> (T instance)
		{
			try
			{
				var fieldsToSave = aux.TypeHelper.GetFields (typeof(T));
				foreach (var field in fieldsToSave)
				{
					// Each field has its own try, so one failing field is logged and the others
					// still save.
					try
					{
						if (!aux.TypeHelper.Serializable (field))
							continue;

						var key = aux.TypeHelper.GetPlayerPrefKey (field);
						var value = aux.TypeHelper.GetFieldValue (field, instance);
						SetPref (key, aux.TypeHelper.GetFieldType (field), value);
					}
					catch (Exception ex)
					{
						DebugConsole.LogError (String.Format ("Exception: {0}", ex));
					}
				}
			}
			catch (Exception ex)
			{
				DebugConsole.LogError (String.Format ("Exception: {0}", ex));
			}
		}
		
		/// <summary>
		/// Load the stored values from the Unity player preferences into an instance.
		/// Caution! For a value type only a local copy of instance is changed.
		/// </summary>
		/// <returns>False if the fields could not be read.</returns>
		/// <param name="instance">The instance to fill.</param>
		/// <typeparam name="T">The type of the instance.</typeparam>
		public static bool Load <T> (T instance)
		{
			try
			{
				var fieldsToLoad = aux.TypeHelper.GetFields (typeof(T));
				foreach (var field in fieldsToLoad)
				{
					try
					{
						//skip non serializable fields
						if (!aux.TypeHelper.Serializable (field))
							continue;

						var key = aux.TypeHelper.GetPlayerPrefKey (field);
						var value = GetPref (key, aux.TypeHelper.GetFieldType (field));
						// A key that was never saved leaves the field at its initialised value, so
						// new fields keep their defaults.
						if (value == null)
							continue;

						// The instance is boxed so a field set through reflection changes that
						// box. For a value type the caller's copy still never sees the change.
						var tempContainer = (object)instance;
						aux.TypeHelper.SetFieldValue (field, tempContainer, value);
						instance = (T)tempContainer;
					}
					catch (Exception ex)
					{
						DebugConsole.LogError (String.Format ("Exception: {0}", ex));
					}
				}
			}
			catch (Exception ex)
			{
				DebugConsole.LogError (String.Format ("Exception: {0}", ex));
				// False is returned only when listing the fields fails. Per-field failures are
				// logged and still give true.
				return false;
			}
			return true;
		}
	}
}
