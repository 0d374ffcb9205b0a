/*
 * Drives the loaded extension through the shared session's save events and checks what the flash
 * bridge holds for sending. The PlugIn fixture starts the database and loads the extension once
 * for the class. Each test's constructor clears the held list and sets the configured store to 1,
 * so a test sees only its own output. The assertions cover business object names, destinations,
 * job tables and operations, sync-key foreign fields, field values in order, and batching at 1000
 * jobs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Example;
using MELDADEX.APP.Core.Shared;
using MELDADEX.APP.Core.Shared.Models;
using MELDADEX.Central.FlashBridge.Components;
using MELDADEX.Central.PhysicalInventory.Extension.Helpers;
using MELDADEX.Communication.Core.Models;
using MELDADEX.Communication.Core.Models.Enums;
using MELDADEX.Communication.Core.Models.Jobs;
using SelneRia.POS.Core.Shared.Helpers;
using SqlServer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The database, and the plug-in loaded once: each load subscribes to the shared session again.
    /// </summary>
    public sealed class PlugIn : IDisposable
    {
        /// <summary>
        /// The property initializer runs before the constructor body, so the database exists before
        /// the extension loads.
        /// </summary>
        public SqlServerStandIn Database { get; } = Host.StartDatabase();

        public PlugIn()
        {
            Host.LoadExtension();
        }

        /// <summary>
        /// Only the database is disposed here.
        /// </summary>
        public void Dispose()
        {
            Database.Dispose();
        }
    }

    public class PlugInTests : IClassFixture<PlugIn>
    {
        /// <summary>
        /// This is the change map passed to the item quantity events. With Quantity set to true,
        /// the jobs carry the quantity fields. An empty map leaves only StoreID.
        /// </summary>
        private static readonly Dictionary<string, bool> Quantity = new() { ["Quantity"] = true };

        public PlugInTests()
        {
            // The held list belongs to the bridge singleton and is shared by every test. xUnit
            // builds a new instance for each test, so it is emptied here before each one.
            Held.Clear();
            // One test switches to store 2, so store 1 is restored for every test.
            ApplicationSession.Configuration.StoreID = 1;
        }

        private static List<(BusinessObject BusinessObject, Destination Destination)> Held => MELDADEXFlashBridge.Instance.Holder;

        /// <summary>
        /// Renders each field as Name=Value in job order, so the assertions check both the order
        /// and the value formatting, for example 3.5 as "3.5".
        /// </summary>
        private static string[] Fields(Job job) => [.. job.Fields.Select(f => $"{f.Name}={f.Value}")];

        [Fact]
        public void Load_TakesTheSettingsConnectionStringAndTheConfiguredStore()
        {
            Assert.Equal(Host.SettingsConnectionString, RHSettingsBase.ConnectionString);
            Assert.Equal(Host.SettingsConnectionString, MELDADEXFlashBridge.Instance.ConnectionString);
            Assert.Equal(1, MELDADEXFlashBridge.Instance.OriginalSource);
            Assert.Equal(1, SyncGuidHelpers.StoreId);
        }

        [Fact]
        public void ItemQuantitySaved_HoldsAnItemDynamicUpdateKeyedByTheItemsSyncGuidAndStore()
        {
            // The trailing argument matches the configured store in every call in these tests.
            Host.Session.onItemQuantitySaveAfter(new ItemQuantity { ItemId = 2, Quantity = 3.5 }, Quantity, 1);

            var (businessObject, destination) = Assert.Single(Held);
            Assert.Equal(Destination.Central, destination);
            Assert.Equal("Update Item Quantity (ID: 2)", businessObject.Name);
            Job job = Assert.Single(businessObject.Jobs);
            Assert.Equal(("ItemDynamic", JobOperation.Update), (job.Table, job.Operation));
            var item = Assert.Single(job.ForeignFields);
            // The item is referenced through Item.SyncGuid, returns the ID column, and is marked
            // as the sync key.
            Assert.Equal(("ItemID", "0012a9b8-3e4f-4c1d-9b72-5e8f7a6b4c02", "Item", "SyncGuid", "ID", true), (item.Name, item.Value, item.ReferenceTable, item.ReferenceColumn, item.ReferenceReturn, item.IsSyncKey));
            // The saved quantity 3.5 appears as both Quantity and SnapShotQuantity, and
            // QuantityCommitted is sent as 0.
            Assert.Equal(["StoreID=1", "Quantity=3.5", "SnapShotQuantity=3.5", "QuantityCommitted=0"], Fields(job));
            // Fields[1] is Quantity, and it is typed as a SQL float.
            Assert.Equal(SqlDbType.Float, job.Fields[1].Type);
        }

        [Fact]
        public void ItemQuantitySaved_WithoutQuantityChangedSendsOnlyTheKeys()
        {
            Host.Session.onItemQuantitySaveAfter(new ItemQuantity { ItemId = 2, Quantity = 3.5 }, [], 1);

            Job job = Assert.Single(Assert.Single(Held).BusinessObject.Jobs);
            // An empty change map drops every quantity field, but the item's foreign key is still
            // sent.
            Assert.Equal(["StoreID=1"], Fields(job));
            Assert.Single(job.ForeignFields);
        }

        [Fact]
        public void ItemQuantitySaved_ForAStoreWithoutSyncGuidThrowsAndHoldsNothing()
        {
            ApplicationSession.Configuration.StoreID = 2;

            // Store 2 has no SyncGuid, so the handler throws before holding anything.
            // Assert.Throws requires exactly Exception, not a subclass.
            Exception e = Assert.Throws<Exception>(() => Host.Session.onItemQuantitySaveAfter(new ItemQuantity { ItemId = 2, Quantity = 1 }, Quantity, 2));
            Assert.StartsWith("This Store is not initialized", e.Message);
            Assert.Empty(Held);
        }

        [Fact]
        public void ItemQuantityListSaved_HoldsBatchesOfAThousandJobs()
        {
            // 2500 items, with quantity equal to ID, are split as 1000, 1000 and 500.
            ItemQuantity[] items = [.. Enumerable.Range(1, 2500).Select(id => new ItemQuantity { ItemId = id, Quantity = id })];

            Host.Session.onItemQuantityListSaveAfter(items, Quantity, 1);

            Assert.Equal(["Item Qty Batch 1: 1000", "Item Qty Batch 2: 1000", "Item Qty Batch 3: 500"], Held.Select(h => h.BusinessObject.Name));
            Assert.Equal([1000, 1000, 500], Held.Select(h => h.BusinessObject.Jobs.Count));
            // Index 2 of the first batch is item 3 with quantity 3, which shows that input order
            // is kept within a batch.
            Job third = Held[0].BusinessObject.Jobs[2];
            Assert.Equal("0013c7d6-9a8b-4f2e-8c63-1d0e9f8a7b03", Assert.Single(third.ForeignFields).Value);
            Assert.Equal(["StoreID=1", "Quantity=3", "SnapShotQuantity=3", "QuantityCommitted=0"], Fields(third));
        }

        [Fact]
        public void ItemQuantityListSaved_EmptyHoldsNothing()
        {
            // An empty list adds no business object at all, not even an empty batch.
            Host.Session.onItemQuantityListSaveAfter([], Quantity, 1);

            Assert.Empty(Held);
        }

        [Fact]
        public void InventoryTransferLogSaved_HoldsAnInsertWithTheSyncGuidFromTheDatabaseUnlessSet()
        {
            Guid set = Guid.NewGuid();

            // Each single save becomes its own business object. ID 2 leaves SyncGuid unset, so its
            // value is taken from the database, while ID 3 keeps the guid it was given.
            Host.Session.onInventoryTransferLogSaved(new InventoryTransferLog { ID = 2 });
            Host.Session.onInventoryTransferLogSaved(new InventoryTransferLog { ID = 3, SyncGuid = set });

            Assert.Equal(["Inventory Transfer Log (Add 1 items)", "Inventory Transfer Log (Add 1 items)"], Held.Select(h => h.BusinessObject.Name));
            Job job = Assert.Single(Held[0].BusinessObject.Jobs);
            Assert.Equal(("InventoryTransferLog", JobOperation.Insert), (job.Table, job.Operation));
            Assert.Equal(["ID=2", "SyncGuid=001d3e4f-5a6b-4c7d-9e8f-9a0b1c2d3e02"], Fields(job));
            // The SyncGuid field, not ID, is flagged as the sync key.
            Assert.True(job.Fields[1].IsSyncKey);
            Assert.Equal(["ID=3", $"SyncGuid={set}"], Fields(Assert.Single(Held[1].BusinessObject.Jobs)));
        }

        [Fact]
        public void InventoryTransferLogEntriesSaved_HoldsNumberedInsertBatchesOfAtMostAThousand()
        {
            // 1001 entries give a batch of 1000 and a batch of 1. Each name carries the batch
            // number and its item count.
            InventoryTransferLog[] entries = [.. Enumerable.Range(1, 1001).Select(id => new InventoryTransferLog { ID = id })];

            Host.Session.onInventoryTransferLogEntriesSaved(entries);

            Assert.Equal(["Inventory Transfer Log (Batch 1, 1000 items)", "Inventory Transfer Log (Batch 2, 1 items)"], Held.Select(h => h.BusinessObject.Name));
            Assert.All(Held.SelectMany(h => h.BusinessObject.Jobs), job => Assert.Equal(JobOperation.Insert, job.Operation));
            Assert.Equal(["ID=3", "SyncGuid=001f5a6b-7c8d-4e9f-8a0b-1c2d3e4f5a03"], Fields(Held[0].BusinessObject.Jobs[2]));
            // Entry 1001 is sent with Guid.Empty as its SyncGuid, while entry 3 gets its SyncGuid
            // from the database.
            Assert.Equal(["ID=1001", $"SyncGuid={Guid.Empty}"], Fields(Assert.Single(Held[1].BusinessObject.Jobs)));
        }
    }
}
