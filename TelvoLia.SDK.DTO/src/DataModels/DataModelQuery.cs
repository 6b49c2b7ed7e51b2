using System.Collections.Generic;
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.DataModels;

/// <summary>
/// Represents DataModelQuery data.
/// </summary>
public class DataModelQuery
{
    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public long ListId { get; set; }

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public long ViewId { get; set; }

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public int IndexStart { get; set; }

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public int IndexEnd { get; set; }

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public string? ColumnId { get; set; }

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public long[]? Columns { get; set; }

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public long Limit { get; set; }

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public string? ValuesFormat { get; set; }

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public QueryFilter Filters { get; set; }
}

/// <summary>
/// Represents QueryFilter data.
/// </summary>
public class QueryFilter
{
    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public FilterLogic? Logic { get; set; }

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public QueryFilter[] Nodes { get; set; }

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public string? ColumnId { get; set; } = null;

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public string? Name { get; set; } = null;

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public bool? IsComplex { get; set; } = null;

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public Operators? Operator { get; set; } = null;

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    [JsonConverter(typeof(SingleOrArrayConverter<string>))]
    public List<string>? Value { get; set; } = null;

    /// <summary>
    /// Gets or sets a value for this property.
    /// </summary>
    public bool? IsCaseSensitive { get; set; } = null;
}
