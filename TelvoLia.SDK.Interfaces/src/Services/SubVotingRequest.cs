/*
 * Bundles a master page, form id, optional offline response id and parameters.
 */
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.Interfaces.Services;

public record SubVotingRequest(IPage MasterPage, long FormId, Option<string> ResponseOfflineId, SubVotingParameters Parameters);
