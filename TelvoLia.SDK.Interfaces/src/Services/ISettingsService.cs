/*
 * Reads user settings either asynchronously or synchronously and writes them back. It also reads
 * usage history, which may be None, and updates it one item at a time.
 */
namespace TelvoLia.SDK.Interfaces.Services;

using LanguageExt;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Stats;

public interface ISettingsService
{
    Task<UserSettings> GetSettingsAsync();

    UserSettings GetSettings();

    Task UpdateSettings(UserSettings userSettings);

    Task<Option<UsageHistoryItem[]>> GetUsageHistory();

    Task UpdateUsageHistory(UsageHistoryItem usageHistory);
}
