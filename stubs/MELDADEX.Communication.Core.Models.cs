// Stand-in for the maker's MELDADEX.Communication models: the business objects, jobs and fields
// that the plug-in builds, written from its callers.
using System;
using System.Collections.Generic;
using System.Data;
using MELDADEX.Communication.Core.Models.Jobs;

namespace MELDADEX.Communication.Core.Models
{
    public class BusinessObject : ICloneable
    {
        public string Name { get; set; }
        public int Source { get; set; }
        public List<Job> Jobs { get; set; } = [];

        /// <summary>
        /// A copy whose jobs list is its own, so jobs added to it leave the original alone.
        /// </summary>
        public object Clone()
        {
            BusinessObject clone = (BusinessObject)MemberwiseClone();
            clone.Jobs = [.. Jobs];
            return clone;
        }
    }
}

namespace MELDADEX.Communication.Core.Models.Jobs
{
    public class Job
    {
        public string Name { get; set; }
        public string Table { get; set; }
        public Enums.JobOperation Operation { get; set; }
        public Field.FieldCollection Fields { get; set; }
        public Field.ForeignFieldCollection ForeignFields { get; set; }
    }
}

namespace MELDADEX.Communication.Core.Models.Field
{
    public class Field
    {
        public bool IsSyncKey { get; set; }
        public string Name { get; set; }
        public SqlDbType Type { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// A field whose value is found on the receiver as ReferenceReturn of the ReferenceTable row
    /// whose ReferenceColumn holds it.
    /// </summary>
    public class ForeignField : Field
    {
        public string ReferenceTable { get; set; }
        public string ReferenceColumn { get; set; }
        public string ReferenceReturn { get; set; }
    }

    public class FieldCollection : List<Field>
    {
    }

    public class ForeignFieldCollection : List<ForeignField>
    {
    }
}

namespace MELDADEX.Communication.Core.Models.Enums
{
    public enum JobOperation
    {
        Insert,
        Update
    }

    public enum Destination
    {
        Central
    }
}
