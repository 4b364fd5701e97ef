/*
 * Keeps an in-memory log of user actions, grouped by action type, for the statistics sender.
 * AddStat appends an entry stamped with whole seconds since startup, SerializeStatistic turns
 * every stored entry into a JSON array, and ClearStatistic empties the log after StatisticsManager
 * sends it successfully. CollectSystemInfo gathers hardware and OS details for the statistics
 * library.
 */
using System.Collections.Generic;
using System.Text;
using LitJson;
using UnityEngine;
using System;
using Random = UnityEngine.Random;
using vim;

public static class Statistics
{
    /// <summary>Where the share dialog was opened from ("initiator" of the share statistics).</summary>
    public enum ShareDialogShowingTypeStr
    {
        type_emails
    }

    /// <summary>
    /// One recorded action; ToString feeds the debug log in AddStat.
    /// </summary>
    private class Entry
    {
        public StatActionType type;
        public ulong time;
        public IDictionary<string, string> data;

        public override string ToString()
        {
            var result = type + ", " + time;
            if (data != null)
            {
                foreach (var pair in data)
                {
                    result += ", " + pair.Key + " : " + pair.Value;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// A key is created only together with its first entry, so every stored list holds at least one
    /// entry until ClearStatistic removes all keys.
    /// </summary>
    private static IDictionary<StatActionType, IList<Entry>> collection =
        new Dictionary<StatActionType, IList<Entry>>();

    /// <summary>
    /// Checks types rather than entries, which by the rule above comes to the same thing.
    /// </summary>
    public static bool IsStatisticsEmpty
    {
        get { return collection == null || collection.Count == 0; }
    }

    private static bool logs = false;

    public static void ClearStatistic()
    {
        if (collection == null)
            return;
        collection.Clear();
    }

    public static void AddStat(StatActionType type, string key, string value)
    {
        AddStat(type, new Dictionary<string, string>() { { key, value } });
    }

    /// <summary>
    /// The parameters dictionary is stored by reference, not copied, so later changes the caller
    /// makes to it show up in the serialized output.
    /// </summary>
    public static void AddStat(StatActionType type, IDictionary<string, string> paramerters = null)
    {
        var _collection = collection;
        IList<Entry> list;
        if (!_collection.TryGetValue(type, out list))
        {
            list = new List<Entry>();
            _collection.Add(type, list);
        }

        Entry entry;
        entry = new Entry
        {
            type = type,
            time = convertTime(Time.realtimeSinceStartup),
            data = paramerters
        };

        list.Add(entry);

        if (logs)
        {
            Debug.LogError(entry.ToString());
        }
    }
    
    /// <summary>
    /// Writes one object per entry: id is the action type name, offset the time as a string, and
    /// event_properties only when data is not null. Entries come out grouped by type in dictionary
    /// order, not in time order. Any exception is logged and yields an empty string, which
    /// SendStatistic treats as nothing to send.
    /// </summary>
    public static string SerializeStatistic()
    {
        try
        {
            var stringBuilder = new StringBuilder();
            JsonWriter jsonWriter;
            jsonWriter = new JsonWriter(stringBuilder) { PrettyPrint = true };
            jsonWriter.WriteArrayStart();
            foreach (var pair in collection)
            {
                if (pair.Value == null || pair.Value.Count == 0)
                    continue;
                foreach (var item in pair.Value)
                {
                    jsonWriter.WriteObjectStart();
                    jsonWriter.WritePropertyName("id");
                    jsonWriter.Write(item.type.ToString());
                    jsonWriter.WritePropertyName("offset");
                    jsonWriter.Write(item.time.ToString());
                    if (item.data != null)
                    {
                        jsonWriter.WritePropertyName("event_properties");
                        jsonWriter.WriteObjectStart();
                        foreach (var dataItem in item.data)
                        {
                            jsonWriter.WritePropertyName(dataItem.Key);
                            jsonWriter.Write(dataItem.Value);
                        }
                        jsonWriter.WriteObjectEnd();
                    }
                    jsonWriter.WriteObjectEnd();
                }
            }
            jsonWriter.WriteArrayEnd();
            return stringBuilder.ToString();
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            return string.Empty;
        }
    }

    /// <summary>
    /// Rounds to the nearest whole second, halves to even: 12.7 becomes 13, 12.5 becomes 12, 13.5
    /// becomes 14.
    /// </summary>
    static ulong convertTime(float time)
    {
        return Convert.ToUInt64(Convert.ToDouble(time));
    }

    private static ulong time2stamp(double seconds)
    {
        var unixTime = amazon.lib.RevisionControl.ConvertToUnixTimestamp(DateTime.UtcNow);
        return Convert.ToUInt64(Math.Floor(unixTime - seconds));
    }

    /// <summary>
    /// All fields are filled inside one try, so if a Unity call throws, the fields after it keep
    /// their defaults and the partly filled object is still returned.
    /// </summary>
    internal static ralveto.Utils.SystemInfo CollectSystemInfo()
    {
        var retval = new ralveto.Utils.SystemInfo();
        try
        {
            retval.uniqId = UnityEngine.SystemInfo.deviceUniqueIdentifier;
            retval.device_model = UnityEngine.SystemInfo.deviceModel;
            retval.os = UnityEngine.SystemInfo.operatingSystem;
            retval.processor = UnityEngine.SystemInfo.processorType;
            retval.system_language = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            retval.system_memory = string.Format("{0}", UnityEngine.SystemInfo.systemMemorySize);
            retval.video_memory = string.Format("{0}", UnityEngine.SystemInfo.graphicsMemorySize);
            retval.video_name = UnityEngine.SystemInfo.graphicsDeviceName;
            retval.video_opengl = UnityEngine.SystemInfo.graphicsDeviceVersion;
            retval.video_resolution = string.Format("{0}x{1}", UnityEngine.Screen.currentResolution.width,
                UnityEngine.Screen.currentResolution.height);
            retval.word_length = "unknown";
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogException(ex);
        }
        return retval;
    }
}
