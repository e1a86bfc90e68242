/* Stand-in for BepInEx's logging: ManualLogSource (LogInfo/LogWarning/LogError/LogDebug/LogMessage/LogFatal) and the
   static Logger that makes sources. Stand-in only: every line logged (here or through Jotunn's Logger) is kept in
   Logger.Lines as "[Level:Source] text", and printed to standard output only while Logger.ToConsole is on. */
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        /// <summary>Stand-in only: every line logged since the last engine reset, as "[Level:Source] text".</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>Stand-in only: also print each line to standard output.</summary>
        public static bool ToConsole;

        static Logger() { UnityEngine.EngineLoop.OnReset += () => Lines.Clear(); }

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level}:{source}] {data}";
            lock (Lines) Lines.Add(line);
            if (ToConsole) System.Console.WriteLine(line);
        }
    }
}
