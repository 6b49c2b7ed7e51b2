/*
 * Immutable records describing data model values, filter values, rows, row pages and value types,
 * whose positional parameters become the properties that Newtonsoft.Json reads and writes.
 */
using Newtonsoft.Json;
using System;

namespace TelvoLia.SDK.DTO.DataModels;

public record DataModelValueDTO(long? ColumnId, string Value, string FormattedValue);
/// <summary>
/// The attribute targets the generated Type property, so CapsStringEnumConverter handles the
/// BaseType value rather than the serializer's default enum handling.
/// </summary>
public record DataModelFilterValueDTO(long ColumnId, [property: JsonConverter(typeof(CapsStringEnumConverter))] BaseType Type, string Value);
public record DataModelRowDTO(long? Id, long? Modified, DataModelValueDTO[] Fields);
public record DataModelRowsDTO(DataModelRowDTO[] Items, long? Limit, long? Offset);
public record DataModelValueTypeDTO(
    string DecimalDivider,
    long? Decimals,
    string Format,
    long? Id,
    string Max,
    string Min,
    string Name,
    string Pattern,
    string Prefix,
    string Suffix,
    string ThousandDivider,
    ValueType Type,
    long? Width);
