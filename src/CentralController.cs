/*
 * Hooks physical-inventory saves in the store application and turns them into jobs queued for
 * MELDADEX Central. The host finds the class through MEF as an IRMHCustomExtension. Its
 * constructor makes sure a connection string exists and initializes the flash bridge and
 * SyncGuidHelpers with the store ID from the first configuration row. Only on SQL Server does it
 * then subscribe to four ApplicationSession save events. Each handler opens a bridge
 * auto-transaction and runs the matching ItemQuantity or InventoryTransferLog module method
 * synchronously inside it. The two item quantity handlers first check that the store has a sync
 * GUID, and they throw before any job is built if it has none.
 */
using SelneRia.POS.Core.Shared.Helpers;
using SelneRia.POS.Core.Shared.Service.Logging;
using MELDADEX.APP.Core.Shared;
using MELDADEX.APP.Core.Shared.Contracts;
using MELDADEX.Central.Communication.Helpers;
using MELDADEX.Central.FlashBridge.Arguments;
using MELDADEX.Central.FlashBridge.Components;
using MELDADEX.Central.PhysicalInventory.Extension.Helpers;
using MELDADEX.Central.PhysicalInventory.Extension.Modules;
using MELDADEX.Communication.Core.Models;
using MELDADEX.Communication.Core.Models.Enums;
using MELDADEX.Communication.Core.Models.Field;
using MELDADEX.Communication.Core.Models.Jobs;
using MELDADEX.Framework.Helpers;
using MELDADEX.PhysicalInventory.Core.Shared;
using MELDADEX.Store.Core.EntityFramework;
using MELDADEX.Store.Core.EntityFramework.Enums;
using MELDADEX.Store.Core.EntityFramework.Models;
using System;
using System.ComponentModel.Composition;
using System.Data.SqlClient;
using System.Linq;

namespace MELDADEX.Central.PhysicalInventory.Extension
{
    /// <summary>
    /// Exported under the IRMHCustomExtension contract so the host's MEF composition can find and
    /// construct this class.
    /// </summary>
    [Export("CentralController", typeof(IRMHCustomExtension))]
    [ExportMetadata("MELDADEX_PhysicalInventory_Extension_For_Central", "FB76C8B7-3730-4944-8919-3CE61ABB492C")]
    public class CentralController : IRMHCustomExtension
    {
        private readonly ApplicationSession appSession;
        private readonly MELDADEXStoreEntityFramework storeEntityFramework;
        private readonly ServiceProvider serviceProvider;

        public CentralController()
        {
            // When no connection string is configured yet, settings are loaded from config before
            // anything below reads RHSettingsBase.ConnectionString.
            if (string.IsNullOrEmpty(RHSettingsBase.ConnectionString) || string.IsNullOrWhiteSpace(RHSettingsBase.ConnectionString))
            {
                PISettings.LoadConfig("");
            }

            storeEntityFramework = new MELDADEXStoreEntityFramework(RHSettingsBase.ConnectionString);
            serviceProvider = ServiceProvider.Instance;
            appSession = serviceProvider.GetObject(typeof(ApplicationSession)) as ApplicationSession;
            // The new instance is not kept; AppSettings.Database is read only after this call, by
            // InitializeParameters and by the database type check below.
            new AppSettings(RHSettingsBase.ConnectionString);
            InitializeParameters();

            // Event subscriptions, and so all job creation by this extension, happen only on a SQL
            // Server database; otherwise the extension loads and logs but reacts to nothing.
            if (AppSettings.Database.DatabaseType == DatabaseType.SqlServer)
            {
                SubscribeToEvents();
            }
            
            LoggingModule.Log("Extension loaded");
        }

        private void InitializeParameters()
        {
            // Only the first configuration row is used; with no row the store ID falls back to 0.
            ConfigurationModel config = storeEntityFramework.ConfigurationService.GetAll().FirstOrDefault();
            int storeId = config?.StoreId ?? 0;

            MELDADEXFlashBridgeInitArgument args = new()
            {
                ConnectionString = AppSettings.Database.ConnectionString,
                StoreID = storeId
            };

            // This runs in the constructor before SubscribeToEvents, so the bridge is initialized
            // before any handler can call AutoTransaction or AddJobToHolder.
            MELDADEXFlashBridge.Instance.Initialize(args);
            SyncGuidHelpers.StoreId = storeId;
        }

        private void SubscribeToEvents()
        {
            appSession.onItemQuantitySaveAfter += AppSession_OnItemQuantitySavedAfter;
            appSession.onItemQuantityListSaveAfter += AppSession_OnItemQuantityListSavedAfter;
            appSession.onInventoryTransferLogSaved += AppSession_OnInventoryTransferLogSaved;
            appSession.onInventoryTransferLogEntriesSaved += AppSession_OnInventoryTransferLogEntriesSaved;
        }

        private void AppSession_OnItemQuantitySavedAfter(IItemQuantity obj, System.Collections.Generic.Dictionary<string, bool> changeFields, int storeId)
        {
            // The auto-transaction scope is disposed when the using block ends, including when the
            // initialization check below throws.
            using (MELDADEXFlashBridge.Instance.AutoTransaction())
            {
                IsDatabaseInitializedForCentralCommunications();
                LoggingModule.LogDebug("item prices update event detected");
                // RunSync blocks the event thread until the module finishes;
                // UpdateItemQuantityAsync logs its own errors and does not rethrow them to this
                // handler.
                AsyncHelper.RunSync(async () => await ItemQuantity.UpdateItemQuantityAsync(obj, changeFields, storeId));
            }
        }

        private void AppSession_OnItemQuantityListSavedAfter(System.Collections.Generic.IEnumerable<IItemQuantity> obj, System.Collections.Generic.Dictionary<string, bool> changeFields, int storeId)
        {
            using (MELDADEXFlashBridge.Instance.AutoTransaction())
            {
                IsDatabaseInitializedForCentralCommunications();
                LoggingModule.LogDebug("Item Quantity List update event detected");
                // Unlike the single-item path, UpdateItemQuantityListAsync rethrows failures that
                // happen outside its per-batch handling, so they reach this handler.
                AsyncHelper.RunSync(async () => await ItemQuantity.UpdateItemQuantityListAsync(obj, changeFields, storeId));
            }
        }

        private void AppSession_OnInventoryTransferLogSaved(IInventoryTransferLog obj)
        {
            using (MELDADEXFlashBridge.Instance.AutoTransaction())
            {
                AsyncHelper.RunSync(async () => await InventoryTransferLog.AddNewAsync(obj));
            }
        }

        private void AppSession_OnInventoryTransferLogEntriesSaved(System.Collections.Generic.IEnumerable<IInventoryTransferLog> obj)
        {
            using (MELDADEXFlashBridge.Instance.AutoTransaction())
            {
                // The collection spread builds an array for the params parameter; AddByBatchAsync
                // then splits it into business objects of up to 1000 entries.
                AsyncHelper.RunSync(async () => await InventoryTransferLog.AddByBatchAsync([.. obj]));
            }
        }

        /// <summary>
        /// Throws the same message whether the store's sync GUID is empty or the lookup itself
        /// fails, because any inner exception is caught and replaced.
        /// </summary>
        private void IsDatabaseInitializedForCentralCommunications()
        {
            try
            {
                // No Store row gives Guid.Empty rather than an error, and fails the check too.
                if (SyncGuidHelpers.GetStoreSyncGuidFromId(ApplicationSession.Configuration.StoreID) == Guid.Empty)
                {
                    throw new Exception();
                }
            }
            catch
            {
                throw new Exception("This Store is not initialized to communicate with MELDADEX Central.");
            }
        }
    }
}
