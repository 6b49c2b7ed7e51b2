/*
 * Immutable record that bundles one response's identifiers, status, label, dates, traces, page
 * index, URLs, results and attachments into a single value.
 */
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.Voting;

namespace TelvoLia.SDK.UI.Voting;

public record ExtendedResponseInfo(
    long FormId,
    long OnlineId,
    string OfflineId,
    int Status,
    string Label,
    string CreateDate,
    string UpdateDate,
    ResponseTraceDTO[] Traces,
    int PageIndex,
    string AttachmentsUrl,
    string Url,
    ResultDTO[] Results,
    AttachmentData[] Attachments,
    string MasterRespondentOfflineId);
