/* Stand-in for Jotunn's plugin class and its static Logger: Main is a BepInEx plugin (the chainloader stand-in loads
   it before the mods that depend on ModGuid); Logger's lines go to the BepInEx stand-in's kept log lines, source
   "Jotunn". */
using BepInEx;
using BepInEx.Logging;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";
    }

    public static class Logger
    {
        public static void LogFatal(object data) => BepInEx.Logging.Logger.Write(LogLevel.Fatal, "Jotunn", data);
        public static void LogError(object data) => BepInEx.Logging.Logger.Write(LogLevel.Error, "Jotunn", data);
        public static void LogWarning(object data) => BepInEx.Logging.Logger.Write(LogLevel.Warning, "Jotunn", data);
        public static void LogMessage(object data) => BepInEx.Logging.Logger.Write(LogLevel.Message, "Jotunn", data);
        public static void LogInfo(object data) => BepInEx.Logging.Logger.Write(LogLevel.Info, "Jotunn", data);
        public static void LogDebug(object data) => BepInEx.Logging.Logger.Write(LogLevel.Debug, "Jotunn", data);
    }
}
