using System;
using UnityEngine;

namespace LEGO.Base
{
    /// <summary>
    /// The apps' log, written to the engine's console. Messages below the level set with
    /// SetLogLevel are dropped; errors are logged, never thrown.
    /// </summary>
    public static class LEGOLogger
    {
        public enum LogCategory
        {
            Debug,
            Info,
            Warning,
            Error
        }

        static LogCategory _level = LogCategory.Info;

        /// <summary>
        /// Takes a LogCategory name, ignoring case; an unknown name keeps the current level.
        /// </summary>
        public static void SetLogLevel(string level)
        {
            if (Enum.TryParse(level, true, out LogCategory category))
                _level = category;
        }

        public static void LogDebug(string format, params object[] args) { Log(LogCategory.Debug, format, args); }

        public static void LogInfo(string format, params object[] args) { Log(LogCategory.Info, format, args); }

        public static void LogWarning(string format, params object[] args) { Log(LogCategory.Warning, format, args); }

        /// <summary>
        /// Logs the error under the name of the exception type that describes it.
        /// </summary>
        public static void LogError<T>(string format, params object[] args) where T : Exception
        {
            Log(LogCategory.Error, typeof(T).Name + ": " + format, args);
        }

        static void Log(LogCategory category, string format, object[] args)
        {
            if (category < _level)
                return;
            string message = args == null || args.Length == 0 ? format : String.Format(format, args);
            if (category == LogCategory.Error)
                Debug.LogError(message);
            else if (category == LogCategory.Warning)
                Debug.LogWarning(message);
            else
                Debug.Log(message);
        }
    }
}
