using System;
using LitJson;
using vim;

namespace amazon.lib.v2
{
    /// <summary>
    /// The statistics session of the program and the id of the device it runs on.
    /// </summary>
    public static class RevisionControl
    {
        public static readonly object sessionStartLock = new object();

        /// <summary>The id of the statistics session, once StatsSessionStart has got one.</summary>
        public static string SessionId { get; private set; }

        /// <summary>When the session started; events are timed from it.</summary>
        public static DateTime StatStartTime { get; private set; }

        /// <summary>Where the host program keeps the device id (a settings store of its own).</summary>
        public static event Func<string> ReadDeviceIdFunc;
        public static event Action<string> WriteDeviceIdFunc;

        /// <summary>
        /// The id of this device: the one kept by the host program, else a new one that is kept
        /// (then sysInfo describes the machine, for its registration).
        /// </summary>
        public static string TryReadDeviceId(out ralveto.Utils.SystemInfo sysInfo)
        {
            sysInfo = null;
            var read = ReadDeviceIdFunc;
            var id = read != null ? read() : null;
            if (!string.IsNullOrEmpty(id))
                return id;

            id = Guid.NewGuid().ToString("N");
            var hardware = ralveto.Utils.GetHardwareInfo;
            if (hardware != null)
            {
                sysInfo = hardware();
                if (sysInfo != null)
                    sysInfo.uniqId = id;
            }
            var write = WriteDeviceIdFunc;
            if (write != null)
                write(id);
            return id;
        }

        /// <summary>Starts the statistics session of this program on the server.</summary>
        public static ResultInfo StatsSessionStart2(string info)
        {
            var start = DateTime.UtcNow;
            JsonData data = null;
            var res = amazon.lib.RevisionControl.Try(() =>
            {
                ResultInfo r;
                data = Web.Request(Web.Methods.statisticsSessionStart, out r,
                    "device_id", Web.UserDeviceId,
                    "timestamp", amazon.lib.RevisionControl.ConvertToUnixTimestamp(start).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "info", info ?? string.Empty);
                return r;
            }, "StatsSessionStart");
            string id;
            if (res.IsOk && data != null && data.TryGetValue("session_id", out id))
            {
                SessionId = id;
                StatStartTime = start;
            }
            return res;
        }

        public static Result StatsSessionStart(string info)
        {
            lock (sessionStartLock)
                return StatsSessionStart2(info).res;
        }

        /// <summary>Tells the statistics that a project was committed or loaded (sent in the background).</summary>
        public static void StatsSyncProject(SyncOperation operation, string bucketName, string timestamp)
        {
            Web.RequestTry(Web.Methods.statisticsSyncProject, (ResultInfo res, JsonData data, bool sync) =>
            {
                if (!res.IsOk)
                    Log.Write("StatsSyncProject {0} {1}: {2}", operation, bucketName, res);
            }, Web.PROJECT_ID_TAG, bucketName, "operation", operation.ToString().ToLowerInvariant(), "timestamp", timestamp, "session_id", SessionId ?? string.Empty);
        }
    }
}
