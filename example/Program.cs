// The host's part, and no more: it starts the SQL Server stand-in on a fresh store database, loads
// the plug-in through MEF as the host does, raises the event that its arguments ask for, and
// prints what the flash bridge then holds.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MELDADEX.APP.Core.Shared;
using MELDADEX.APP.Core.Shared.Contracts;
using MELDADEX.APP.Core.Shared.Models;
using MELDADEX.Central.FlashBridge.Components;
using MELDADEX.Communication.Core.Models.Jobs;
using SelneRia.POS.Core.Shared.Helpers;
using SqlServer;

namespace Example
{
    public static class Host
    {
        public static readonly string ExtensionFolder = Path.Combine(AppContext.BaseDirectory, "Extensions", "MELDADEX.Central.PhysicalInventory.Extension");

        public static ApplicationSession Session => (ApplicationSession)ServiceProvider.Instance.GetObject(typeof(ApplicationSession));

        public static string SettingsConnectionString => (string)XElement.Load(Path.Combine(ExtensionFolder, "PISettings.xml")).Element("ConnectionString");

        /// <summary>
        /// The stand-in on the port that the plug-in's settings name, serving a fresh store
        /// database made by the stubs' script.
        /// </summary>
        public static SqlServerStandIn StartDatabase()
        {
            int port = int.Parse(new SqlConnectionStringBuilder(SettingsConnectionString).DataSource.Split(',')[1]);
            return new SqlServerStandIn(port, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "store.sql")));
        }

        /// <summary>
        /// The host finds the extension by its MEF contract name and type.
        /// </summary>
        public static IRMHCustomExtension LoadExtension()
        {
            CompositionContainer container = new(new DirectoryCatalog(ExtensionFolder));
            return container.GetExportedValue<IRMHCustomExtension>("CentralController");
        }
    }

    public static class Program
    {
        private const string Usage = "Usage: Example [--store N] quantity ITEM=QTY [ITEM=QTY ...] | transfer ID [ID ...]";

        public static int Main(string[] args)
        {
            try
            {
                using SqlServerStandIn database = Host.StartDatabase();
                Host.LoadExtension();
                // Without --store, the host runs for the store that the Configuration row names,
                // which the plug-in has handed to the bridge.
                int store = Array.IndexOf(args, "--store");
                ApplicationSession.Configuration.StoreID = store >= 0 ? int.Parse(args[store + 1]) : MELDADEXFlashBridge.Instance.OriginalSource;
                string[] words = store >= 0 ? [.. args[..store], .. args[(store + 2)..]] : args;

                Dictionary<string, bool> changeFields = new() { ["Quantity"] = true };
                if (words.Length > 1 && words[0] == "quantity")
                {
                    ItemQuantity[] items = [.. words[1..].Select(pair => pair.Split('=')).Select(pair => new ItemQuantity { ItemId = int.Parse(pair[0]), Quantity = double.Parse(pair[1], CultureInfo.InvariantCulture) })];
                    if (items.Length == 1)
                    {
                        Host.Session.onItemQuantitySaveAfter(items[0], changeFields, ApplicationSession.Configuration.StoreID);
                    }
                    else
                    {
                        Host.Session.onItemQuantityListSaveAfter(items, changeFields, ApplicationSession.Configuration.StoreID);
                    }
                }
                else if (words.Length > 1 && words[0] == "transfer")
                {
                    InventoryTransferLog[] entries = [.. words[1..].Select(id => new InventoryTransferLog { ID = int.Parse(id) })];
                    if (entries.Length == 1)
                    {
                        Host.Session.onInventoryTransferLogSaved(entries[0]);
                    }
                    else
                    {
                        Host.Session.onInventoryTransferLogEntriesSaved(entries);
                    }
                }
                else
                {
                    throw new ArgumentException(Usage);
                }

                foreach (var (businessObject, destination) in MELDADEXFlashBridge.Instance.Holder)
                {
                    Console.WriteLine($"{businessObject.Name} (to {destination}, from store {businessObject.Source})");
                    foreach (Job job in businessObject.Jobs)
                    {
                        IEnumerable<string> fields = job.Fields.Select(f => $"{f.Name}={f.Value}")
                            .Concat(job.ForeignFields.Select(f => $"{f.Name}={f.Value} ({f.ReferenceTable}.{f.ReferenceColumn} -> {f.ReferenceReturn})"));
                        Console.WriteLine($"  {job.Operation} {job.Table}: {string.Join(", ", fields)}");
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
