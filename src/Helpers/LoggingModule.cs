/*
 * Static logging facade over one trace logger, with a severity-mapped general entry point plus
 * separate debug and exception entry points.
 */
using System;
using System.Diagnostics;
using SelneRia.POS.Core.Shared.Helpers;
using SelneRia.POS.Core.Shared.Service.Logging;

namespace MELDADEX.Central.PhysicalInventory.Extension.Helpers
{
    public class LoggingModule
    {
        /// <summary>
        /// One logger for the whole process, created when the class is first used.
        /// </summary>
        private static readonly ILogger _logger = new TraceLogger("MELDADEX.Central.PhysicalInventory.Extension.log", "MELDADEX Store Manager");

        /// <summary>
        /// Error and Warning map to their own levels; every other value, including both audit
        /// types, is written as Info.
        /// </summary>
        public static void Log(string message, EventLogEntryType type = EventLogEntryType.Information)
        {
            switch (type)
            {
                case EventLogEntryType.Error:
                    _logger.Error(message);
                    break;
                case EventLogEntryType.Warning:
                    _logger.Warn(message);
                    break;
                case EventLogEntryType.Information:
                case EventLogEntryType.SuccessAudit:
                case EventLogEntryType.FailureAudit:
                default:
                    _logger.Info(message);
                    break;
            }
        }

        public static void LogDebug(string message)
        {
            lock (fileLock)
            {
                _logger.Debug(message);
            }
        }

        public static void LogError(Exception ex)
        {
            lock (fileLock)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Shared static lock that LogDebug and LogError take, so their writes run one at a time
        /// across threads.
        /// </summary>
        private static object fileLock = new object();
    }
}
