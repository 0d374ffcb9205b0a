// Stand-in for the maker's MELDADEX.PhysicalInventory shared library: the settings reader that the
// plug-in calls, written from its caller.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using SelneRia.POS.Core.Shared.Helpers;

namespace MELDADEX.PhysicalInventory.Core.Shared
{
    public static class PISettings
    {
        private const string FileName = "PISettings.xml";

        /// <summary>
        /// Reads the connection string into RHSettingsBase.ConnectionString. An empty path means
        /// the calling plug-in's own settings file, in Extensions/&lt;plug-in&gt;/ under the host's
        /// folder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadConfig(string path)
        {
            if (path == "")
            {
                path = Path.Combine(AppContext.BaseDirectory, "Extensions", Assembly.GetCallingAssembly().GetName().Name, FileName);
            }
            RHSettingsBase.ConnectionString = (string)XElement.Load(path).Element("ConnectionString");
        }
    }
}
