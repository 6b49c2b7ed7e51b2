using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.DTO.SharedResources;

/// <summary>
/// Data of an individual file (image) that is uploaded to the ShardedResources directory on the server.
/// </summary>
[DTOType(DTOCategory.Regular, GeneratorMode.Feature)]
public record ResourceDTO(
    /// <summary>
    /// Relative path of a file to the resources directory.
    /// The physical location of the directory is reported via ResourcesInfo request.
    /// </summary>
    string Path);
