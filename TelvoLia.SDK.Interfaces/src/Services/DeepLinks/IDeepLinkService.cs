/*
 * Accepts deep-link strings for processing and exposes an optional DeepLinkSequence, which
 * SetDeepLinkSequenceToNone clears.
 */
namespace TelvoLia.SDK.Interfaces.Services.DeepLinks;

using LanguageExt;
using TelvoLia.SDK.DeepLinks;

public interface IDeepLinkService
{
    Option<DeepLinkSequence> DeepLinkSequence { get; }

    void SetDeepLinkSequenceToNone();

    void ProcessDeepLink(string deepLink);
}
