using System;

namespace Amazon
{
    namespace Util
    {
        /// <summary>
        /// Version of native platform stream files
        /// </summary>
        public enum NativeTextureFormat
        {
            /// <summary>
            /// UNKNOWN is negative so it stays apart from every real format, which count up from
            /// zero.
            /// </summary>
            UNKNOWN = -1,
            DEFAULT = 0,  // Platform default format
            PVRTC = 1,  // iOS native format version
            DXT = 2, // PC/Android native format version
            pvrtc = PVRTC,
            ETC = PVRTC,
            dxt = DXT,
            DDS = DXT,
            PVRTC_ETC1 = PVRTC,
            ETC1_PNG = DEFAULT
        }

        /// <summary>
        /// Get runtime flags
        /// </summary>
        [Flags]
        public enum Runtime
        {
            /// <summary>
            /// PC is zero, so a HasFlag test for it is always true; compare for equality instead.
            /// </summary>
            PC = 0,
            Unity = 1 << 0,
            /// <summary>
            /// Each platform value carries the Unity bit as well, so testing for Unity matches Mac,
            /// IPad, Android and Linux too.
            /// </summary>
            Mac = 1 << 2 | Unity,
            IPad = 1 << 3 | Unity,
            Android = 1 << 4 | Unity,
            Linux = 1 << 5 | Unity,
            Web = 1 << 1 | Unity,
            Windows = PC,
            WindowsEditor = PC,
            WindowsStandalone = PC,
            OSX = Mac,
            OsxEditor = Mac,
            MacOSEditor = Mac,
            OsxStandalone = Mac,
            iOS = IPad,
            StandaloneWebGL = Web
        }
    }
}
