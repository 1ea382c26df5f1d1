// Stand-in for MetroLog (no registry serves it here): loggers writing dated lines to LocalState/MetroLogs/.
using System;
using System.IO;
using Windows;

namespace MetroLog
{
    public interface ILogger
    {
        void Info(string message, Exception ex = null);
        void Error(string message, Exception ex = null);
    }

    public interface ILogManager
    {
        ILogger GetLogger<T>();
    }

    public static class LogManagerFactory
    {
        public static ILogManager DefaultLogManager { get; } = new FileLogManager();
    }

    internal sealed class FileLogManager : ILogManager
    {
        public ILogger GetLogger<T>() => new FileLogger(typeof(T).Name);
    }

    internal sealed class FileLogger(string name) : ILogger
    {
        public void Info(string message, Exception ex = null) => Write("INFO", message, ex);
        public void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

        void Write(string level, string message, Exception ex)
        {
            var folder = Directory.CreateDirectory(Host.Device("LocalState", "MetroLogs")).FullName;
            lock (typeof(FileLogger))
                File.AppendAllText(Path.Combine(folder, $"Log - {DateTime.Now:yyyyMMdd}.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{level}|{name}|{message} {ex}\n");
        }
    }
}
