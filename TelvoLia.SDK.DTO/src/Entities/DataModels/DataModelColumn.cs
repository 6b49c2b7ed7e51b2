/*
 * Maps one row of data_models_columns: a column of a data model view, with its type, key and
 * nullability flags, and a set of UT-prefixed display settings stored mostly as strings and
 * numbers.
 */
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;
using System;

namespace TelvoLia.SDK.DTO.Entities.DataModels
{
    [Dapper.Contrib.Extensions.Table("data_models_columns")]
    public class DataModelColumn : IEntity
    {
        /// <summary>
        /// Dapper.Contrib treats this key as database-generated, so ColumnId, not Id, holds the
        /// column's own identifier.
        /// </summary>
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public long ModelId { get; set; }
        public long ViewId { get; set; }
        /// <summary>
        /// One combined version string is stored here, while DataModel keeps model and view
        /// versions apart.
        /// </summary>
        public string? ModelViewVersion { get; set; }
        public long ColumnId { get; set; }
        public string? Name { get; set; }
        public BaseType BaseType { get; set; }
        public bool Nullable { get; set; }
        public bool PrimaryKey { get; set; }
        public bool IsUnique { get; set; }
        /// <summary>
        /// Both divider settings are strings, so a divider of more than one character or an empty
        /// one is not rejected here.
        /// </summary>
        public string? DecimalDivider { get; set; }
        public long UTDecimals { get; set; }
        public string? UTFormat { get; set; }
        /// <summary>
        /// UTMax and UTMin are strings rather than numbers, so any parsing or range check happens
        /// in the code that reads them.
        /// </summary>
        public string? UTMax { get; set; }
        public string? UTMin { get; set; }
        public string? UTName { get; set; }
        public string? UTPattern { get; set; }
        public string? UTPrefix { get; set; }
        public string? UTSuffix { get; set; }
        public string? UTThousandDivider { get; set; }
        public ValueType UTType { get; set; }
        public long UTWidth { get; set; }
    }
}
