// Stand-in for the engine's Application: paths, platform and frame-rate settings. dataPath is
// `Assets` under the working folder unless UNITY_DATA_PATH names another folder; the stand-in plays
// an Android device, or the platform that the setting UNITY_PLATFORM names (LinuxPlayer: a desktop).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor, WindowsEditor, IPhonePlayer, Android, LinuxPlayer }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public enum ThreadPriority { Low, BelowNormal, Normal, High }

    public static class Application
    {
        public static string dataPath =>
            Path.GetFullPath(Environment.GetEnvironmentVariable("UNITY_DATA_PATH") is string p && p.Length > 0 ? p : "Assets").TrimEnd('/', '\\');
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";

        // Under the system's temporary folder unless UNITY_PERSISTENT_DATA_PATH names another folder.
        public static string persistentDataPath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                p = Path.GetFullPath(string.IsNullOrEmpty(p) ? Path.Combine(Path.GetTempPath(), "engine-standin-persistent") : p);
                Directory.CreateDirectory(p);
                return p.TrimEnd('/', '\\');
            }
        }

        public static RuntimePlatform platform =>
            Enum.TryParse(Environment.GetEnvironmentVariable("UNITY_PLATFORM"), out RuntimePlatform p) ? p : RuntimePlatform.Android;
        public static string version => "1.0.0";
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
    }

    public static class SystemInfo
    {
        public static int systemMemorySize => 4096;
    }
}
