// Stand-in for the maker's MELDADEX.Framework helpers that the plug-in calls, written from its
// callers.
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace MELDADEX.Framework.Helpers
{
    public static class AsyncHelper
    {
        /// <summary>
        /// Runs the task off the caller's synchronisation context, waits for it and lets its
        /// exception through.
        /// </summary>
        public static void RunSync(Func<Task> task)
        {
            Task.Run(task).GetAwaiter().GetResult();
        }
    }

    public static class SqlValueHelper
    {
        /// <summary>
        /// The value as SQL text, in the invariant culture.
        /// </summary>
        public static string ToSQLString(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
