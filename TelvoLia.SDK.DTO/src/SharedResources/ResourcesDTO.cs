using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.DTO.SharedResources;

/// <summary>
/// Files (Images) that are uploaded to the ShardedResources directory of the server;
///  is a common practice to store a version of the sharded files in the local broser storage.
/// </summary>
[DTOType(DTOCategory.Regular, GeneratorMode.Feature)]
public record ResourcesDTO(
    /// <summary>
    /// A list of files.
    /// </summary>
    ResourceDTO[] Items,
    /// <summary>
    /// Storage Version of the files.
    /// </summary>
    string Version);
