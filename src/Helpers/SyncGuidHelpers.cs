/*
 * Creates GUIDs whose first three hex digits carry a store ID, and reads SyncGUID values by ID
 * from SQL Server tables. Single lookups and batched lookups each open their own connection from
 * the application's configured connection string and close it when done. The static StoreId is
 * state shared by the whole class: GenerateSyncGuidFromCurrentSettings reads it, so callers set it
 * first or get GUIDs for store 0. The public batch method converts ints to objects, delegates to
 * the private batch query, and converts the keys back.
 */
using MELDADEX.APP.Core.Shared;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace MELDADEX.Central.PhysicalInventory.Extension.Helpers
{
    public static class SyncGuidHelpers
    {
        public static int StoreId;
        public static Guid GenerateSyncGuid(int storeId)
        {
            // Three hex digits hold at most 0xFFF, which is 4095, so this range is exactly what
            // the prefix can encode.
            if (storeId < 0 || storeId > 4095)
            {
                throw new ArgumentOutOfRangeException(string.Format("The store ID has to be greater than -1 and lower than 4096. Current value: {0}", storeId));
            }

            // For store 26, "1a" pads to "01a" and replaces the first three characters of a new
            // GUID string, so the dashes stay in place and the string still parses.
            return Guid.Parse(
                $"{storeId.ToString("x").PadLeft(3, '0')}" +
                $"{Guid.NewGuid().ToString().Substring(3)}");
        }

        public static Guid GetStoreSyncGuidFromId(int storeId)
        {
            return GetSyncGuidFromId("Store", "ID", storeId);
        }

        public static Guid GetSyncGuidFromId(string tableName, string column, object id)
        {
            Guid result = Guid.Empty;

            // Only the id value is sent as a parameter; the table and column names are placed into
            // the SQL text as given.
            string query = string.Format("SELECT [SyncGUID] FROM [dbo].[{0}] WHERE [{1}]=@id", tableName, column);
            using (SqlConnection conn = new SqlConnection(APP.Core.Shared.AppSettings.Database.ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Parameters.AddWithValue("@id", id ?? DBNull.Value);

                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // With no matching row the result stays Guid.Empty; with several, the last
                        // row read wins.
                        while (reader.Read())
                        {
                            result = reader.GetGuid(0);
                        }
                    }
                    conn.Close();
                }
            }

            return result;
        }


        private static Dictionary<object, Guid> GetSyncGuidFromIds(string tableName, string column, IEnumerable<object> ids)
        {
            Dictionary<object, Guid> result = new Dictionary<object, Guid>();

            var idsList = ids.ToList();
            // IDs are queried in chunks of 1000, one connection per chunk, which keeps each
            // command well under SQL Server's 2100-parameter limit; for example, 2500 IDs give
            // chunks of 1000, 1000 and 500.
            for (int i = 0; i < idsList.Count; i += 1000)
            {
                var innerIds = idsList.Skip(i).Take(1000).ToList();
                List<string> parameters = new List<string>();
                for (int j = 0; j < innerIds.Count; j++)
                {
                    parameters.Add($"@p{j}");
                }
                string joinedParameters = string.Join(",", parameters);

                
                string query = "SELECT [" + column + "], [SyncGUID] FROM [dbo].[" + tableName + "] WHERE [" + column + "] IN (" + joinedParameters + ")";
                using (SqlConnection conn = new SqlConnection(APP.Core.Shared.AppSettings.Database.ConnectionString))
                {
                    using (SqlCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        for(int j=0; j<innerIds.Count;j++)
                        {
                            cmd.Parameters.AddWithValue($"@p{j}", innerIds[j]);
                        }

                        conn.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                object returnedId = reader.GetValue(0);
                                Guid syncGuid = reader.GetGuid(1);

                                // Keys are the ID values read back from the database.
                                result[returnedId] = syncGuid;
                            }
                        }
                    }
                }
            }

            // Every requested ID that returned no row is mapped to Guid.Empty, so each input ID
            // has an entry; an empty input runs no query and returns an empty dictionary.
            foreach (var notFoundId in idsList)
            {
                if (!result.ContainsKey(notFoundId))
                    result[notFoundId] = Guid.Empty;
            }
            return result;
        }


        public static Dictionary<int, Guid> GetSyncGuidsFromIds(string tableName, string column, IEnumerable<int> ids)
        {
            // Keys come back as objects and are turned into ints here.
            return GetSyncGuidFromIds(tableName, column, ids.Cast<object>()).ToDictionary(kvp => Convert.ToInt32(kvp.Key), kvp => kvp.Value);
        }

        public static Guid GenerateSyncGuidFromCurrentSettings()
        {
            return GenerateSyncGuid(StoreId);
        }
    }
}
