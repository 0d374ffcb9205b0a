/*
 * Builds insert jobs for inventory transfer log entries and queues them for Central through the
 * flash bridge. Both methods open a SqlConnection to the bridge's connection string. They give
 * each entry that has no SyncGuid one looked up from the InventoryTransferLog table by ID. A job
 * generator then turns the entries into a business object from the transfer log rule file.
 * AddNewAsync puts all entries in one business object and looks GUIDs up one at a time.
 * AddByBatchAsync splits entries into groups of 1000, resolves a group's missing GUIDs in one
 * lookup and queues one business object per group.
 */
using MELDADEX.APP.Core.Shared.Contracts;
using MELDADEX.Central.Communication.Generators;
using MELDADEX.Central.Communication.Helpers;
using MELDADEX.Central.FlashBridge.Components;
using MELDADEX.Central.PhysicalInventory.Extension.Helpers;
using MELDADEX.Communication.Core.Models;
using MELDADEX.Communication.Core.Models.Enums;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace MELDADEX.Central.PhysicalInventory.Extension.Modules
{
    public class InventoryTransferLog
    {
        public static async Task AddNewAsync(params IInventoryTransferLog[] invTransferLogEntries)
        {
            try
            {
                List<object> parameters = [.. invTransferLogEntries];

                using SqlConnection sqlConnection = RHSqlConnectionHelper.CreateSqlConnection(MELDADEXFlashBridge.Instance.ConnectionString);
                await sqlConnection.OpenAsync();
                foreach (var item in invTransferLogEntries)
                {
                    // Only entries without a SyncGuid are looked up, with one lookup per entry.
                    if (item.SyncGuid == Guid.Empty)
                    {
                        item.SyncGuid = SyncGuidHelpers.GetSyncGuidFromId("InventoryTransferLog", "ID", item.ID);
                    }
                }

                using RMHCClientJobGenerator generator = new(sqlConnection);

                BusinessObject businessObject = generator.GenerateJob(RuleFiles.INVENTORY_TRANSFER_LOG_V2.ToResolvedFilePathString(), JobOperation.Insert, MELDADEXFlashBridge.Instance.OriginalSource, [.. parameters]);

                // For example, three entries give the name Inventory Transfer Log (Add 3 items).
                businessObject.Name = string.Format("Inventory Transfer Log (Add {0} items)", parameters.Count);

                await MELDADEXFlashBridge.Instance.AddJobToHolder(businessObject, Destination.Central);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static async Task AddByBatchAsync(params IInventoryTransferLog[] invTransferLogEntries)
        {
            // A null or empty call queues nothing and opens no connection.
            if (invTransferLogEntries == null || invTransferLogEntries.Length == 0)
            {
                return;
            }

            const int batchSize = 1000;

            try
            {
                using SqlConnection sqlConnection = RHSqlConnectionHelper.CreateSqlConnection(MELDADEXFlashBridge.Instance.ConnectionString);
                // One open connection serves every batch; each batch creates and disposes its own
                // generator on it.
                await sqlConnection.OpenAsync();

                // Process entries in batches
                for (int i = 0; i < invTransferLogEntries.Length; i += batchSize)
                {
                    // Skip and Take walk the array in slices, e.g. 2500 entries give slices of
                    // 1000, 1000 and 500 starting at 0, 1000 and 2000.
                    var batch = invTransferLogEntries.Skip(i).Take(batchSize).ToList();

                    var itemsNeedingSyncGuid = new List<int>();
                    var itemsLogEntriesToUpdate = new List<IInventoryTransferLog>();

                    foreach (var item in batch)
                    {
                        if (item.SyncGuid == Guid.Empty)
                        {
                            itemsNeedingSyncGuid.Add(item.ID);
                            itemsLogEntriesToUpdate.Add(item);
                        }
                    }

                    if (itemsNeedingSyncGuid.Count > 0)
                    {
                        // One lookup resolves every missing GUID in this batch, keyed by entry ID.
                        var syncGuids = SyncGuidHelpers.GetSyncGuidsFromIds("InventoryTransferLog", "ID", itemsNeedingSyncGuid);

                        foreach (var item in itemsLogEntriesToUpdate)
                        {
                            if (syncGuids.TryGetValue(item.ID, out var syncGuid))
                            {
                                item.SyncGuid = syncGuid;
                            }
                            else
                            {
                                // An ID the lookup did not return leaves the entry with an empty
                                // SyncGuid, and the entry still goes into the job.
                                item.SyncGuid = Guid.Empty;
                            }
                        }
                    }

                    // Convert batch to object array
                    var parameters = new List<object>(batch.Count);
                    foreach (var item in batch)
                    {
                        parameters.Add(item);
                    }

                    using (RMHCClientJobGenerator generator = new(sqlConnection))
                    {
                        BusinessObject businessObject = generator.GenerateJob(
                            RuleFiles.INVENTORY_TRANSFER_LOG_V2.ToResolvedFilePathString(),
                            JobOperation.Insert,
                            MELDADEXFlashBridge.Instance.OriginalSource,
                            [.. parameters]);

                        // The batch number is 1-based: with 2500 entries the last name is
                        // Inventory Transfer Log (Batch 3, 500 items).
                        businessObject.Name = string.Format("Inventory Transfer Log (Batch {0}, {1} items)", (i / batchSize) + 1, batch.Count);

                        await MELDADEXFlashBridge.Instance.AddJobToHolder(businessObject, Destination.Central);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
