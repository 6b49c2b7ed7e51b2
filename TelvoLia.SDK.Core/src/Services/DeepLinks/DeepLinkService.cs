/*
 * Receives deep links, parses them and decides through the event bus what the app must do next. A
 * receiver loop starts when a state-change event arrives. It waits on a server stream, reads one
 * line per connection and passes it to ProcessDeepLink. The current account is tracked from
 * user-context events and compared with the parsed link's server URL and portal id. That
 * comparison decides whether login is needed, which in turn shapes the generated sequence and
 * which execution event is published. The optional callbacks run before parsing and before
 * publishing.
 */
using LanguageExt;
using LanguageExt.Common;
using Serilog;
using System;
using System.IO;
using System.Threading.Tasks;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services.DeepLinks;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;

namespace TelvoLia.SDK.Core.Services.DeepLinks
{
    public class DeepLinkService : IDeepLinkService
    {
        /// <summary>
        /// Holds the last generated sequence, or None after a parse failure, a generation failure
        /// or an explicit reset.
        /// </summary>
        public Option<DeepLinkSequence> DeepLinkSequence { get; private set; }

        private readonly IEventBus _eventBus;
        private readonly ILogger _logger;
        private readonly IDeepLinkServerStreamProvider _deepLinkServerStreamProvider;
        private readonly Action? _onBeforeDeepLinkValidation;
        private readonly Action? _onBeforeDeepLinkExecution;

        /// <summary>
        /// Starts as None until a UserContextChanged event arrives. Until then every link is
        /// treated as needing login.
        /// </summary>
        private Option<Account> _account 
            = Option<Account>.None;

        public DeepLinkService(
            IEventBus eventBus, 
            ILogger logger, 
            IDeepLinkServerStreamProvider deepLinkServerStreamProvider,
            Action? onBeforeDeepLinkValidation,
            Action? onBeforeDeepLinkExecution,
            bool oneTimeLaunch = false)
        {
            _eventBus = eventBus;
            _logger = logger;
            _deepLinkServerStreamProvider = deepLinkServerStreamProvider;

            _onBeforeDeepLinkValidation = onBeforeDeepLinkValidation;
            _onBeforeDeepLinkExecution = onBeforeDeepLinkExecution;

            // Each such event starts a new receiver loop and returns its task to the bus. The
            // constructor's oneTimeLaunch flag decides whether that loop stops after one
            // connection.
            _eventBus.Subscribe<DeepLinkReceiverStateChangeRequested>(@event =>
            {
                return DeepLinkReceiverWorker(oneTimeLaunch);
            });

            _eventBus.Subscribe<UserContextChanged>(@event => _account = @event.Account);
        }

        public void ProcessDeepLink(string deepLink)
        {
            _onBeforeDeepLinkValidation?.Invoke();

            Log($"New deep link received: {deepLink}");

            var parseResult = DeepLinkParser.Parse(deepLink);

            parseResult.Match(
                parsedLink =>
                {
                    Log("Deep link parse succeeded");

                    // Login is needed when there is no account, or when the account's server URL
                    // or portal id differs from the link's. A matching server but a different
                    // portal still counts.
                    var loginNeeded = _account.Match(
                        account => account.ServerUrl != parsedLink.ServerURL || account.PortalId != parsedLink.PortalId,
                        () => true);

                    // The sequence is stored before it is checked, so a failed generation leaves
                    // the property as None.
                    DeepLinkSequence = DeepLinkSequenceGenerator.GenerateSequence(parsedLink, loginNeeded);

                    DeepLinkSequence.Match(
                        sequence => {

                            _onBeforeDeepLinkExecution?.Invoke();

                            // The event is chosen from the account and loginNeeded; see
                            // GetExecutionEvent for the three outcomes.
                            _eventBus.Publish(GetExecutionEvent(_account, loginNeeded));

                            Log("Generated deep link sequence");
                            return Option<DeepLinkSequence>.Some(sequence);
                        },
                        () =>
                        {
                            Log($"Failed to generate deep link sequence");

                            return Option<DeepLinkSequence>.None;
                        }); 
                },
                error =>
                {
                    Log($"Deep link parse failed with error: {error}");

                    // Cleared so that a sequence from an earlier link cannot remain after a bad
                    // one.
                    DeepLinkSequence = Option<DeepLinkSequence>.None;
                    _eventBus.Publish(new DeepLinkValidationFailed(error));
                });
        }

        public void SetDeepLinkSequenceToNone()
        {
            DeepLinkSequence = Option<DeepLinkSequence>.None;
        }

        /// <summary>
        /// Each pass waits for one connected stream, reads a single line and processes it, then
        /// disposes the stream. Acquisition and read errors are logged and swallowed, so a failure
        /// never ends the loop. With oneTime set, the loop exits after the first pass whether or
        /// not that pass succeeded.
        /// </summary>
        private async Task DeepLinkReceiverWorker(bool oneTime = false)
        {
            var isDone = false;
            while(!isDone)
            {
                var deepLinkServerStreamResult = await _deepLinkServerStreamProvider.ProvideConnectedServerStream();
        
                await deepLinkServerStreamResult.MatchAsync(
                    async serverStream =>
                    {
                        try
                        {
                            // Both the stream and the reader are disposed at the end of this
                            // block, closing the connection after one line.
                            using var stream = serverStream;
                            using var reader = new StreamReader(stream);

                            ProcessDeepLink(await reader.ReadLineAsync());
                        }
                        catch (Exception ex)
                        {
                            LogError($"An exception occured while reading from deep-link server stream: {ex.Message}");
                        }
                    },
                    error =>
                    {
                        LogError($"An exception occured while aquiring deep-link server stream: {error.Message}");
                    });

                    // Set after every pass, success or not, so oneTime true gives exactly one
                    // iteration.
                    isDone = oneTime;
            }
        }

        private void Log(string message)
            => _logger.Verbose(message);

        private void LogError(string message)
            => _logger.Error(message);

        /// <summary>
        /// With an account and login needed it returns LogoutNeeded, and with an account and no
        /// login needed it returns DeepLinkExecutionNeeded. Without an account it returns
        /// LoginPrefillNeeded, whatever loginNeeded says.
        /// </summary>
        internal static object GetExecutionEvent(Option<Account> context, bool loginNeeded)
            => context.IsSome
                ? loginNeeded
                    ? new LogoutNeeded()
                    : new DeepLinkExecutionNeeded()
                : new LoginPrefillNeeded();
    }
}
