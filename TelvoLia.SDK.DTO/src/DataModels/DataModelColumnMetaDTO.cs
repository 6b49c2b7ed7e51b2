namespace TelvoLia.SDK.DTO.DataModels;

/// <summary>
/// Represents DataModelColumnMetaDTO data.
/// </summary>
public record DataModelColumnMetaDTO(
    long? Id,
    string? Name,
    BaseType? BaseType,
    bool? Nullable,
    bool? PrimaryKey,
    bool? Unique,
    DataModelValueTypeDTO? UseType);
