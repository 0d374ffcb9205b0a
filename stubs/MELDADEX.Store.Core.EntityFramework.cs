// Stand-in for the maker's MELDADEX.Store entity framework: reads the store database's
// Configuration table through SqlClient, the one service that the plug-in calls.
using System.Collections.Generic;
using System.Data.SqlClient;
using MELDADEX.Store.Core.EntityFramework.Models;

namespace MELDADEX.Store.Core.EntityFramework
{
    public class MELDADEXStoreEntityFramework(string connectionString)
    {
        public ConfigurationService ConfigurationService { get; } = new(connectionString);
    }

    public class ConfigurationService(string connectionString)
    {
        public IEnumerable<ConfigurationModel> GetAll()
        {
            List<ConfigurationModel> result = [];
            using SqlConnection conn = new(connectionString);
            using SqlCommand cmd = new("SELECT [StoreID] FROM [dbo].[Configuration]", conn);
            conn.Open();
            using SqlDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new ConfigurationModel { StoreId = reader.GetInt32(0) });
            }
            return result;
        }
    }
}

namespace MELDADEX.Store.Core.EntityFramework.Models
{
    public class ConfigurationModel
    {
        public int StoreId { get; set; }
    }
}

namespace MELDADEX.Store.Core.EntityFramework.Enums
{
    public enum DatabaseType
    {
        SqlServer
    }
}
