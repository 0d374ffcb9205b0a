// Stand-in for the maker's MELDADEX.Central.Communication library: the connection helper and the
// job generator that the plug-in calls, written from its callers and the rule files it ships.
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Linq;
using MELDADEX.Communication.Core.Models;
using MELDADEX.Communication.Core.Models.Enums;
using MELDADEX.Communication.Core.Models.Field;
using MELDADEX.Communication.Core.Models.Jobs;
using MELDADEX.Framework.Helpers;

namespace MELDADEX.Central.Communication.Helpers
{
    public static class RHSqlConnectionHelper
    {
        public static SqlConnection CreateSqlConnection(string connectionString)
        {
            return new SqlConnection(connectionString);
        }
    }
}

namespace MELDADEX.Central.Communication.Generators
{
    /// <summary>
    /// Builds jobs from a rule file: &lt;Rule Name="…" Table="…"&gt; with one
    /// &lt;Field Name="…" Type="SqlDbType" IsSyncKey="true|false"/&gt; per column. The connection
    /// belongs to the caller and stays open: the rules here need nothing from the database.
    /// </summary>
    public class RMHCClientJobGenerator : IDisposable
    {
        public RMHCClientJobGenerator(SqlConnection connection)
        {
        }

        /// <summary>
        /// One job per parameter on the rule's table, each field's value read off the parameter's
        /// property of the same name. The rule file's path may use Windows separators.
        /// </summary>
        public BusinessObject GenerateJob(string ruleFile, JobOperation operation, int source, object[] parameters)
        {
            XElement rule = XElement.Load(ruleFile.Replace('\\', Path.DirectorySeparatorChar));
            BusinessObject businessObject = new() { Name = (string)rule.Attribute("Name"), Source = source };
            foreach (object parameter in parameters)
            {
                Job job = new() { Name = businessObject.Name, Table = (string)rule.Attribute("Table"), Operation = operation, Fields = [], ForeignFields = [] };
                foreach (XElement field in rule.Elements("Field"))
                {
                    string name = (string)field.Attribute("Name");
                    job.Fields.Add(new Field
                    {
                        IsSyncKey = (bool?)field.Attribute("IsSyncKey") ?? false,
                        Name = name,
                        Type = Enum.Parse<SqlDbType>((string)field.Attribute("Type")),
                        Value = SqlValueHelper.ToSQLString(parameter.GetType().GetProperty(name).GetValue(parameter))
                    });
                }
                businessObject.Jobs.Add(job);
            }
            return businessObject;
        }

        public void Dispose()
        {
        }
    }
}
