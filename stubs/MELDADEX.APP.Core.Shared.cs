// Stand-in for the host's MELDADEX.APP shared library: the session whose events the host raises,
// its settings, the plug-in contracts, and the host's own classes behind those contracts.
using System;
using System.Collections.Generic;
using MELDADEX.APP.Core.Shared.Contracts;
using MELDADEX.Store.Core.EntityFramework.Enums;

namespace MELDADEX.APP.Core.Shared
{
    /// <summary>
    /// The host raises these after it has saved; plug-ins subscribe to them.
    /// </summary>
    public class ApplicationSession
    {
        public Action<IItemQuantity, Dictionary<string, bool>, int> onItemQuantitySaveAfter;
        public Action<IEnumerable<IItemQuantity>, Dictionary<string, bool>, int> onItemQuantityListSaveAfter;
        public Action<IInventoryTransferLog> onInventoryTransferLogSaved;
        public Action<IEnumerable<IInventoryTransferLog>> onInventoryTransferLogEntriesSaved;

        public static class Configuration
        {
            /// <summary>
            /// The store that the host runs for, set by the host.
            /// </summary>
            public static int StoreID { get; set; }
        }
    }

    public class AppSettings
    {
        public static DatabaseSettings Database { get; private set; }

        public AppSettings(string connectionString)
        {
            Database = new DatabaseSettings { ConnectionString = connectionString, DatabaseType = DatabaseType.SqlServer };
        }
    }

    public class DatabaseSettings
    {
        public string ConnectionString { get; set; }
        public DatabaseType DatabaseType { get; set; }
    }

    namespace Models
    {
        public class ItemQuantity : IItemQuantity
        {
            public int ItemId { get; set; }
            public double Quantity { get; set; }
        }

        public class InventoryTransferLog : IInventoryTransferLog
        {
            public int ID { get; set; }
            public Guid SyncGuid { get; set; }
        }
    }
}

namespace MELDADEX.APP.Core.Shared.Contracts
{
    /// <summary>
    /// What the host finds its extensions by; it asks nothing more of them.
    /// </summary>
    public interface IRMHCustomExtension
    {
    }

    public interface IItemQuantity
    {
        int ItemId { get; }
        double Quantity { get; }
    }

    public interface IInventoryTransferLog
    {
        int ID { get; }
        Guid SyncGuid { get; set; }
    }
}
