/*
 * Immutable record pairing a form id with an array of ResultsMappingDTO entries; nothing here
 * checks the array.
 */
using System.ComponentModel.DataAnnotations;
namespace TelvoLia.SDK.DTO.Voting;

public record SubmitAndCopyDTO(long FormId, ResultsMappingDTO[] ResultsMapping);
