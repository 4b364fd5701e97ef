// Stand-in for the part of the AWS SDK copy the engine build carried (Amazon.Util.UnityHelper): the
// platform the program runs on, as the storage layer asks it. The programs here are desktop ones
// that run outside the engine, which is what the defaults say.
namespace Amazon.Util
{
    public static class UnityHelper
    {
        /// <summary>The platform of the program.</summary>
        public static Runtime Runtime = Runtime.PC;

        /// <summary>The texture format the platform's renderer takes.</summary>
        public static NativeTextureFormat nativeTextureFormat = NativeTextureFormat.DEFAULT;

        /// <summary>Whether the program runs inside the engine (the viewer).</summary>
        public static bool UnityRuntime = false;

        /// <summary>Whether the program runs under tests; the viewer then accepts any server certificate.</summary>
        public static bool IsTestRuntime = false;

        /// <summary>Set by the viewer: detaches an ending worker thread from the Android player; desktop runs have no such threads.</summary>
        public static System.Action fixDetachThreadAndroidPlayer431EventHandler;
    }
}
