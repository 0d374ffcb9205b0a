// Stand-in for the host's SelneRia.POS shared library: the settings, service provider and logger
// that the plug-in calls, written from its callers.
using System;
using System.Collections.Concurrent;
using System.IO;

namespace SelneRia.POS.Core.Shared.Helpers
{
    public static class RHSettingsBase
    {
        /// <summary>
        /// Empty until the host, or a plug-in's own settings, set it.
        /// </summary>
        public static string ConnectionString { get; set; }
    }

    public class ServiceProvider
    {
        public static ServiceProvider Instance { get; } = new();

        private readonly ConcurrentDictionary<Type, object> objects = new();

        /// <summary>
        /// One object per type, created on first request, so the host and its plug-ins share it.
        /// </summary>
        public object GetObject(Type type)
        {
            return objects.GetOrAdd(type, Activator.CreateInstance);
        }
    }
}

namespace SelneRia.POS.Core.Shared.Service.Logging
{
    public interface ILogger
    {
        void Info(string message);
        void Warn(string message);
        void Debug(string message);
        void Error(string message);
        void Error(Exception exception);
    }

    /// <summary>
    /// Appends a dated line with the level and the source to a file in the host's folder.
    /// </summary>
    public class TraceLogger(string fileName, string source) : ILogger
    {
        private readonly string path = Path.Combine(AppContext.BaseDirectory, fileName);

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Debug(string message) => Write("DEBUG", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(Exception exception) => Write("ERROR", exception.ToString());

        private void Write(string level, string message)
        {
            lock (path)
            {
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{source}] {message}{Environment.NewLine}");
            }
        }
    }
}
