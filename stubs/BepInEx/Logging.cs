// Stand-in for BepInEx's logging: LogLevel, ManualLogSource, and LogSink, which writes every line to stdout and LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => LogSink.Write("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    // The one place log lines go; the host writes its own lines here too.
    public static class LogSink
    {
        public static void Write(string line)
        {
            System.Console.Out.WriteLine(line);
            System.Console.Out.Flush();
            if (Paths.GameRootPath == null) return;
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}
