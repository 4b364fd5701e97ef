/*
 * Fills one shared system-info object with fixed values, OS details and WMI query results, then
 * hands it back to the caller. GetHardwareInfo runs the constructor only for its side effects. The
 * constructor sets the device model, OS string and language first, then runs the memory, processor
 * and video queries in turn. Each query writes straight into the static object and has its own
 * fallback values.
 */
using System;
using System.Globalization;
using System.Management;



namespace amazon.lib.v2
{
    public class HardwareInfoWin32
    {

        /// <summary>
        /// Every instance shares this object, so each GetHardwareInfo call refills and returns the
        /// same instance rather than a new one.
        /// </summary>
        private static ralveto.Utils.SystemInfo si = new ralveto.Utils.SystemInfo();
        private ManagementObjectSearcher find;
        public static ralveto.Utils.SystemInfo GetHardwareInfo()
        {
            // The new instance is discarded; only its writes to si matter.
            new HardwareInfoWin32();
            return si;
        }

        static string QueryWin32OperatingSystem
        {
            get
            {
                return @"SELECT * FROM Win32_OperatingSystem";
            }
        }

        static string QueryWin32Processor
        {
            get
            {
                return @"SELECT * FROM Win32_Processor";
            }
        }

        static string QueryWin32_VideoController
        {
            get
            {
                return @"SELECT * FROM Win32_VideoController";
            }
        }

        public HardwareInfoWin32()
        {
            si.device_model = "desktop";
            si.os = Environment.OSVersion.ToString();
            si.system_language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            // Each step catches its own failures, so one failed query does not stop the later
            // ones.
            GetMemoryInformation();
            GetProcessorInformation();
            GetVideoInformation();
        }
        private void GetMemoryInformation()
        {
            try
            {
                find = new ManagementObjectSearcher(QueryWin32OperatingSystem);
                var a = find.Get().GetEnumerator();

                // If several rows come back, the last row's values are the ones kept.
                while (a.MoveNext())
                {
                    ulong mem = (ulong)a.Current["TotalVisibleMemorySize"];
                    // Integer division turns kilobytes into megabytes; for example, 16777216
                    // becomes "16384".
                    si.system_memory = (mem / 1024).ToString();
                    si.word_length = (a.Current["OSArchitecture"]).ToString();
                    si.uniqId = a.Current["InstallDate"].ToString();
                }
            }
            catch
            {
                // Any exception resets all three fields, including values already written in the
                // loop.
                si.system_memory = "0";
                si.word_length = "32";
                si.uniqId = "undefinedGuid";
            }
        }

        private void GetProcessorInformation()
        {
            try
            {
                find = new ManagementObjectSearcher("root\\CIMV2", QueryWin32Processor);
                var a = find.Get().GetEnumerator();

                while (a.MoveNext())
                {
                    // On machines reporting several processors, only the last name survives.
                    si.processor = a.Current["Name"].ToString();
                }
            }
            catch
            {
                si.processor = "n/a";
            }
        }

        private void GetVideoInformation()
        {
            try
            {
                find = new ManagementObjectSearcher(QueryWin32_VideoController);
                var a = find.Get().GetEnumerator();

                while (a.MoveNext())
                {
                    // A null or differently typed value makes this cast throw, which sends control
                    // to the defaults below.
                    UInt32 adapterRAM = (UInt32)a.Current["AdapterRAM"];
                    // For example, 2147483648 bytes gives "2048".
                    si.video_memory = (adapterRAM / 1048576).ToString();     // Megabytes

                    si.video_name = a.Current["Caption"].ToString();
                    si.video_resolution = a.Current["VideoModeDescription"].ToString();
                    si.video_opengl = a.Current["DriverVersion"].ToString();

                }
            }
            catch
            {
                Log.Write("Error GetVideoInformation");
                si.video_memory = "0";
                si.video_name = "n/a";
                si.video_resolution = "640x480";
                si.video_opengl = "n/a";

            }
        }
    }


}
