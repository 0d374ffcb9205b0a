/*
 * Turns item quantity saves into ItemDynamic update jobs for Central and queues them on the flash
 * bridge. Each job identifies its row by a StoreID field and an ItemID foreign field. That field
 * carries the item's SyncGuid, resolved back to the local ID through the Item table's SyncGuid
 * column. When the change set contains Quantity, the job also sets Quantity and SnapShotQuantity
 * to the saved quantity and QuantityCommitted to 0. UpdateItemQuantityAsync handles one item and
 * swallows its errors after logging them. UpdateItemQuantityListAsync resolves GUIDs in groups of
 * 1000 and builds one business object per 1000 items from a shared template. It logs and skips
 * failing batches but rethrows other failures.
 */
using MELDADEX.APP.Core.Shared.Contracts;
using MELDADEX.Central.Communication.Generators;
using MELDADEX.Central.Communication.Helpers;
using MELDADEX.Central.FlashBridge.Components;
using MELDADEX.Central.PhysicalInventory.Extension.Helpers;
using MELDADEX.Communication.Core.Models;
using MELDADEX.Communication.Core.Models.Enums;
using MELDADEX.Communication.Core.Models.Field;
using MELDADEX.Communication.Core.Models.Jobs;
using MELDADEX.Framework.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Field = MELDADEX.Communication.Core.Models.Field;
namespace MELDADEX.Central.PhysicalInventory.Extension.Modules
{
    public class ItemQuantity
    {
        /// <summary>
        /// Errors anywhere in the body are logged and swallowed, so the caller sees a normal
        /// return, and nothing is queued if the failure came before AddJobToHolder.
        /// </summary>
        public static async Task UpdateItemQuantityAsync(IItemQuantity obj, Dictionary<string, bool> changeFields, Int32 storeID)
        {
            using SqlConnection sqlConnection = RHSqlConnectionHelper.CreateSqlConnection(MELDADEXFlashBridge.Instance.ConnectionString);
            try
            {
                await sqlConnection.OpenAsync();

                SyncGuidHelpers.GenerateSyncGuidFromCurrentSettings();
                List<object> parameters = new List<object>();

                using RMHCClientJobGenerator generator = new(sqlConnection);

                // The generator is called with no entity parameters; the ItemDynamic job that
                // carries the actual values is built by hand and added below.
                BusinessObject businessObject = generator.GenerateJob(RuleFiles.ITEM_QUANTITY_V2.ToResolvedFilePathString(), JobOperation.Update, MELDADEXFlashBridge.Instance.OriginalSource, [.. parameters]);

                Job job = new()
                {
                    Name = "Item Dynamic",
                    Table = "ItemDynamic",
                    Operation = JobOperation.Update,

                    Fields = new Field.FieldCollection(),
                    ForeignFields = new Field.ForeignFieldCollection()
                };

                businessObject.Jobs.Add(job);

                // This item's SyncGuid from the Item table, not its local ID, is the value the
                // ItemID foreign field carries.
                var syncGuid = SyncGuidHelpers.GetSyncGuidFromId("Item", "ID", obj.ItemId);

                // Both keys are marked IsSyncKey: the item through its SyncGuid, which the
                // reference columns map back to Item.ID, and the store through its numeric ID.
                job.ForeignFields.Add(new Field.ForeignField { IsSyncKey = true, Name = "ItemID", Type = SqlDbType.UniqueIdentifier, ReferenceTable = "Item", ReferenceColumn = "SyncGuid", ReferenceReturn = "ID", Value = syncGuid.ToString() });
                job.Fields.Add(new Field.Field { IsSyncKey = true, Name = "StoreID", Type = SqlDbType.Int, Value = storeID.ToString() });

                // Only the presence of the Quantity key matters, not its bool value; without it
                // the job carries just the two key fields.
                if (changeFields.ContainsKey("Quantity"))
                {
                    job.Fields.AddRange(
                        [
                            new Field.Field
                            {
                                // Quantity and SnapShotQuantity get the same value, and
                                // QuantityCommitted is reset to 0 whenever the quantity is
                                // written.
                                Name = "Quantity",
                                Value = SqlValueHelper.ToSQLString(obj.Quantity),
                                Type = SqlDbType.Float
                            },
                            new Field.Field
                            {
                                Name = "SnapShotQuantity",
                                Value = SqlValueHelper.ToSQLString(obj.Quantity),
                                Type = SqlDbType.Float
                            },
                            new Field.Field
                            {
                                Name = "QuantityCommitted",
                                Value = SqlValueHelper.ToSQLString(0d),
                                Type = SqlDbType.Float
                            }
                        ]);
                }


                // Named by the local item ID, e.g. Update Item Quantity (ID: 42).
                businessObject.Name = $"Update Item Quantity (ID: {obj.ItemId})";

                await MELDADEXFlashBridge.Instance.AddJobToHolder(businessObject, Destination.Central);
            }
            catch (Exception ex)
            {
                LoggingModule.LogError(ex);
                return;
            }
        }
        public static async Task UpdateItemQuantityListAsync(IEnumerable<IItemQuantity> items, Dictionary<string, bool> changeFields, Int32 storeID)
        {
            // Reuses the input when it is already a list and otherwise materializes it once, since
            // it is counted and sliced repeatedly below.
            IList<IItemQuantity> itemsList = items as IList<IItemQuantity> ?? [.. items];
            if(itemsList.Count == 0)
            {
                // Empty input returns before any connection is opened.
                return;
            }

            using SqlConnection sqlConnection = RHSqlConnectionHelper.CreateSqlConnection(MELDADEXFlashBridge.Instance.ConnectionString);

            try
            {
                await sqlConnection.OpenAsync();

                // Generate a SyncGuid for all item, so we can work with over 1000 items at once.
                List<int> uniqueItemIds = [.. itemsList.Select(item => item.ItemId).Distinct()];

                var allItemSyncGuids = new Dictionary<int, Guid>();

                // Duplicate item IDs are removed first, so each ID is looked up once; 2500
                // distinct IDs take three lookups of 1000, 1000 and 500.
                for (int i = 0; i < uniqueItemIds.Count; i += 1000)
                {
                    var batch = uniqueItemIds.Skip(i).Take(1000).ToList();
                    var batchSyncGuids = SyncGuidHelpers.GetSyncGuidsFromIds("Item", "ID", batch);

                    foreach (var kvp in batchSyncGuids)
                    {
                        // Indexer assignment merges the batch results without throwing if a key
                        // repeats.
                        allItemSyncGuids[kvp.Key] = kvp.Value;
                    }
                }

                // Create a business object template for item quantities
                BusinessObject originalBusinessObject;
                using (RMHCClientJobGenerator generator = new(sqlConnection))
                {
                    // The template is generated once with no parameters and then reused for every
                    // batch below.
                    originalBusinessObject = generator.GenerateJob(
                        RuleFiles.ITEM_QUANTITY_V2.ToResolvedFilePathString(),
                        JobOperation.Update,
                        MELDADEXFlashBridge.Instance.OriginalSource,
                        []);
                }

                if (originalBusinessObject == null)
                {
                    throw new Exception("Failed to create initial business object for item quantities.");
                }
                
                // This single field instance is added to every job in every batch.
                var storeIdField = new Field.Field
                {
                    IsSyncKey = true,
                    Name = "StoreID",
                    Type = SqlDbType.Int,
                    Value = storeID.ToString()
                };

                for (int i = 0; i < itemsList.Count; i += 1000)
                {
                    var batch = itemsList.Skip(i).Take(1000).ToList();
                    // The batch number is 1-based for names and error messages: items 0 to 999 are
                    // batch 1, items 1000 to 1999 are batch 2.
                    var batchNumber = (i / 1000) + 1;

                    try
                    {
                        using var generator = new RMHCClientJobGenerator(sqlConnection);

                        // Create a new business object for this batch
                        BusinessObject businessObject = originalBusinessObject.Clone() as BusinessObject;
                        // For example, with 2500 items the last batch is named Item Qty Batch 3:
                        // 500.
                        businessObject.Name = $"Item Qty Batch {batchNumber}: {batch.Count}";

                        // Process all items in the batch
                        foreach (var item in batch)
                        {
                            // Items whose ID got no SyncGuid from the lookup are left out of the
                            // business object, with no log entry.
                            if (allItemSyncGuids.TryGetValue(item.ItemId, out var syncGuid))
                            {
                                // Create job for this item
                                Job job = new()
                                {
                                    Name = $"ID_{item.ItemId}",
                                    Table = "ItemDynamic",
                                    Operation = JobOperation.Update,
                                    Fields = new Field.FieldCollection(),
                                    ForeignFields = new Field.ForeignFieldCollection()
                                };

                                // Add common fields
                                job.ForeignFields.Add(new Field.ForeignField
                                {
                                    IsSyncKey = true,
                                    Name = "ItemID",
                                    Type = SqlDbType.UniqueIdentifier,
                                    ReferenceTable = "Item",
                                    ReferenceColumn = "SyncGuid",
                                    ReferenceReturn = "ID",
                                    Value = syncGuid.ToString()
                                });

                                // Add store ID field
                                job.Fields.Add(storeIdField);

                                // Add quantity fields
                                if (changeFields.ContainsKey("Quantity"))
                                {
                                    // The quantity is converted once and reused for both the
                                    // Quantity and SnapShotQuantity fields.
                                    string quantityValueItem = SqlValueHelper.ToSQLString(item.Quantity);
                                    string quantityCommittedValueItem = SqlValueHelper.ToSQLString(0d);

                                    job.Fields.AddRange(
                                        [
                                            new Field.Field
                                            {
                                                Name = "Quantity",
                                                Value = quantityValueItem,
                                                Type = SqlDbType.Float
                                            },
                                            new Field.Field
                                            {
                                                Name = "SnapShotQuantity",
                                                Value = quantityValueItem,
                                                Type = SqlDbType.Float
                                            },
                                            new Field.Field
                                            {
                                                Name = "QuantityCommitted",
                                                Value = quantityCommittedValueItem,
                                                Type = SqlDbType.Float
                                            }
                                        ]);
                                }

                                // One job per item; duplicate item IDs in the input produce
                                // separate jobs, because batches are cut from the full list, not
                                // the distinct IDs.
                                businessObject.Jobs.Add(job);
                            }
                        }

                        // Only add the business object if it has jobs
                        if (businessObject.Jobs.Count > 0)
                        {
                            // Add the job to the holder
                            await MELDADEXFlashBridge.Instance.AddJobToHolder(businessObject, Destination.Central);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log the error for this batch but continue with others
                        LoggingModule.LogError(new Exception($"Error processing batch {batchNumber}", ex));
                        // Continue with next batch rather than failing completely
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-batch handler, such as opening the connection, a GUID
                // lookup or a null template, are logged here and then rethrown to the event
                // handler.
                LoggingModule.LogError(ex);
                throw; // Rethrow to allow caller to handle critical failures
            }
        }
    }
}
