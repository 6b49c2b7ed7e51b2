/*
 * Describes the signed-in user's session: the current account and user context, the sync record
 * and sync settings, and a flag for forcing sync after login. It also declares calls that fetch
 * server and portal auth settings, sign in by account, by SAML or by server password, request a
 * temporary password, change a password and sign out. Sync and SyncSettings are Options, so either
 * may be absent; LoadSync and LoadSyncSettings are the members declared to load them. The settings
 * calls report failures through the Left side of an Either.
 */
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using TelvoLia.SDK.DTO.Auth;
using TelvoLia.SDK.DTO.Entities;
using AuthError = TelvoLia.SDK.DTO.Auth.AuthError;

namespace TelvoLia.SDK.Interfaces.Services.Users
{
    public interface IUserService
    {
        IUserContext UserContext { get; }

        Account Account { get; }

        Option<string> UserLogDirectory { get; }

        Option<TelvoLia.SDK.DTO.Entities.Sync> Sync { get; }

        Option<SyncSettings> SyncSettings { get; }

        bool ForcedSyncAfterLogin { get; set; }

        Task UpdateAccount(Account account, CancellationToken cancellationToken);

        /// <summary>
        /// Left holds a string, and Right holds the portal auth settings DTO.
        /// </summary>
        Task<Either<string, PortalAuthSettingsDTO>> GetPortalSettings(
            string serverUrl, 
            long portalId,
            CancellationToken cancellationToken);

        Task<Either<string, AuthSettingsDTO>> GetServerAuthSettings(
            string serverUrl,
            CancellationToken cancellationToken);

        Task<bool> CheckPortalValidAsync(string serverUrl, long portalId);

        Task<Account> GetAccount(CancellationToken cancellationToken);

        Task<Option<string>> GetUserLogin(Account account);

        Task<bool> RequestTemporaryPassword(string serverUrl, long portalId, string username, CancellationToken cancellationToken);

        Task<Option<string>> ChangePassword(string newPassword, CancellationToken cancellationToken);

        Task<IUserContext> UserSignIn(Account account, CancellationToken cancellationToken);

        Task<IUserContext> UserSignInWithSAML(Account account, CancellationToken cancellationToken, string lang);

        /// <summary>
        /// The result is either an AuthError or a tuple of the new user context and a flag telling
        /// whether the sign-in was temporary.
        /// </summary>
        Task<Either<AuthError, (IUserContext context, bool isTemporary)>> UserSignInWithServerAuth(Account account, string password, CancellationToken cancellationToken, string lang);

        Task UserSignOut(CancellationToken cancellationToken);

        Task TurnAccountIntoLoggedOutState(Account account, string lang, CancellationToken cancellationToken);

        void CancelAllCommunications();

        Task LoadSync();

        Task LoadSyncSettings();

        Task RefreshTabsAvailabilityInSyncSettings();
    }
}
