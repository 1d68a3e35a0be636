// Stand-in for BepInEx's logging: LogLevel, ManualLogSource, and LogSink, which writes every line to stdout and LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = 63
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => LogSink.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    // The one place log lines go; the host may call it for its own lines too.
    public static class LogSink
    {
        private static readonly object Gate = new object();
        private static bool _fileFailed;

        public static string LogFilePath => Paths.BepInExRootPath == null ? null : Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

        public static string Format(LogLevel level, string source, object data) =>
            "[" + level.ToString().PadRight(7) + ":" + source + "] " + data;

        public static void Write(LogLevel level, string source, object data) => Write(Format(level, source, data));

        public static void Write(string line)
        {
            lock (Gate)
            {
                System.Console.Out.WriteLine(line);
                System.Console.Out.Flush();
                string path = LogFilePath;
                if (path == null)
                {
                    return;
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line + Environment.NewLine);
                    _fileFailed = false;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // Reported once per run of failures, so a broken log file cannot flood stderr.
                    if (!_fileFailed)
                    {
                        System.Console.Error.WriteLine("LogSink: cannot write " + path + ": " + e.Message);
                    }
                    _fileFailed = true;
                }
            }
        }
    }
}
