// Stand-in for BepInEx.Logging: a log source per plug-in; lines go to the engine stand-in's
// Debug log as "[Level:Source] text" (BepInEx's console format).
using UnityEngine;

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data) => UnityEngine.Debug.Write(level + ":" + SourceName, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }
}
