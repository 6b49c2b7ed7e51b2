/*
 * Manages the key of the encrypted accounts database. A marker file records whether the database
 * was rekeyed from a hardware-profile key to a Windows-user key. The migration rekeys it once and
 * then writes that marker.
 */
using System.Data;

using Serilog;

using TelvoLia.Common;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.DAL.Extensions;

public static class IDbConnectionExtensions
{
    #region Public Methods

    public static bool IsAccountsDBMigrated() => File.Exists(GetAccountsDbMigrationFilename());

    public static string GetConnectionKey(bool migrated) => migrated ? $"{GetUserIdentifier()}_com.form.mobile.windows" : WinApiImports.GetHardwareProfile() + "_com.form.mobile.windows";

    public static void MigrateAccountsDBToNewKeyScheme(this IDbConnection dbConnection, ILogger logger)
    {
        // Skipped when the DevTools feature is on or the marker already exists.
        if (new FeatureConfig().DevTools || IsAccountsDBMigrated())
        {
            return;
        }

        logger.Information("Starting migration to new key scheme");

        var command = dbConnection.CreateCommand();

        command.CommandText = $"PRAGMA rekey = '{GetConnectionKey(true)}'";
        command.ExecuteNonQuery();

        // The marker is written only after the rekey command returns, so a failed rekey leaves
        // IsAccountsDBMigrated false and the migration runs again next time.
        using (var fileStream = File.Create(GetAccountsDbMigrationFilename()))
        {
            fileStream.Close();
            logger.Information("Migration to new key scheme completed");
        }
    }

    #endregion Public Methods

    #region Private Methods

    private static string GetAccountsDbMigrationFilename() => $"{TelvoLia.SDK.DTO.Constants.AppRoot}Accounts.db.m";

    private static string GetUserIdentifier()
    {
        var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        return identity.User?.Value ?? string.Empty;
    }

    #endregion Private Methods
}
