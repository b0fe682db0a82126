using System;
using System.Collections.Concurrent;
using XPlane10;

namespace NLog
{
    public enum LogLevel
    {
        Trace = 0,
        Debug,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// The plugin's logger. Messages at or above the level (the logger's own, else the static
    /// LogLevel) are kept until LogMessages, called on X-Plane's thread, writes them to X-Plane's log.
    /// </summary>
    public class Logger
    {
        private static readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();

        public static LogLevel LogLevel { get; set; } = LogLevel.Info;

        private readonly string name;
        private LogLevel? level;

        public Logger(string name)
        {
            this.name = name;
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            level = logLevel;
        }

        public bool IsTraceEnabled => IsEnabled(LogLevel.Trace);

        private bool IsEnabled(LogLevel messageLevel) => messageLevel >= (level ?? LogLevel);

        private void Log(LogLevel messageLevel, Func<string> message)
        {
            if (IsEnabled(messageLevel))
                Messages.Enqueue($"{DateTime.Now:HH:mm:ss.fff} [{messageLevel}] {name}: {message()}\n");
        }

        public void Debug(string message) => Log(LogLevel.Debug, () => message);
        public void Debug(string format, params object[] args) => Log(LogLevel.Debug, () => string.Format(format, args));
        public void Debug(Func<string> message) => Log(LogLevel.Debug, message);
        public void Info(string message) => Log(LogLevel.Info, () => message);
        public void Warn(string message) => Log(LogLevel.Warn, () => message);
        public void Warn(string format, params object[] args) => Log(LogLevel.Warn, () => string.Format(format, args));
        public void Error(string message) => Log(LogLevel.Error, () => message);
        public void Error(string format, params object[] args) => Log(LogLevel.Error, () => string.Format(format, args));

        /// <summary>
        /// Writes every kept message, of all loggers, to X-Plane's log.
        /// </summary>
        public void LogMessages()
        {
            while (Messages.TryDequeue(out var message))
                NativeMethods.XPLMDebugString(message);
        }
    }
}
