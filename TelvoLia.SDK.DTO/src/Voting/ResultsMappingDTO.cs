namespace TelvoLia.SDK.DTO.Voting;

/// <summary>
/// Maps a result of the source response onto the answer it fills in the copy.
/// </summary>
public record ResultsMappingDTO(ResultsItemDTO From, ResultsItemDTO To);
