/*
 * Record of three strings for a team task RBR entry; SubmitDate is text.
 */
namespace TelvoLia.SDK.DTO
{
    public record TeamTaskRBRInfo(string SubmitDate, string Participant, string ResponseTitle);
}
