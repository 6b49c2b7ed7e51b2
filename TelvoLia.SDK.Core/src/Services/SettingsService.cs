/*
 * Keeps one user-settings record, stored as JSON in the first Settings row of the repository, and
 * holds the last value read or written in an in-memory cache. GetSettingsAsync and UpdateSettings
 * each take a one-slot semaphore while they touch the repository and the cache. GetSettings reads
 * only the cache, and it returns defaults until one of those two has run. Usage history is read
 * and written through those same two methods, so each step takes the lock separately.
 */
using LanguageExt;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Stats;
using TelvoLia.SDK.Interfaces.Services;

namespace TelvoLia.SDK.Core.Services
{
	public class SettingsService : ISettingsService
	{
		/// <summary>
		/// One slot lets one repository read or write run at a time, and it is not reentrant: a
		/// locked method calling another locked method would wait forever.
		/// </summary>
		private readonly SemaphoreSlim _semaphore;

		private readonly Interfaces.DAL.IEntityRepository<Settings> _repo;

		/// <summary>
		/// None until GetSettingsAsync or UpdateSettings has run.
		/// </summary>
		private Option<UserSettings> _currentSettings;

		public SettingsService(Interfaces.DAL.IEntityRepository<Settings> repo)
		{
			_semaphore = new SemaphoreSlim(1, 1);
			_repo = repo;
		}

		public UserSettings GetSettings()
		{
			return _currentSettings.Match(
				settings => settings,
				GetDefaultUserSettings
			);
		}

		public async Task<UserSettings> GetSettingsAsync()
		{
			try
			{
				await _semaphore.WaitAsync();
				var result = (await _repo.GetAllAsync())
					.HeadOrNone()
					.Match(
						settings =>
						{
							// A null column is passed as an empty string, and whenever
							// deserialization yields null, the defaults are used and cached.
							var res = JsonConvert.DeserializeObject<UserSettings>(settings.UserSettings ?? string.Empty);

							if (res == null)
							{
								var newSettings = GetDefaultUserSettings();

								_currentSettings = newSettings;

								return newSettings;
							}

							// A stored delay of 0 counts as unset: 0 becomes
							// Constants.DEFAULT_EXPORT_TO_PDF_DELAY, while 250 is kept.
							var updatedSettings = res with
							{
								ExportToPDFDelay = res.ExportToPDFDelay == 0 ? Constants.DEFAULT_EXPORT_TO_PDF_DELAY : res.ExportToPDFDelay
							};

							_currentSettings = updatedSettings;
							return updatedSettings;
						},
						() =>
						{
							var newSettings = GetDefaultUserSettings();

							_currentSettings = newSettings;

							return newSettings;
						}
					);

				return result;
			}
			finally
			{
				_semaphore.Release();
			}
		}

		public async Task UpdateSettings(UserSettings userSettings)
		{
			try
			{
				await _semaphore.WaitAsync();
				_currentSettings = userSettings;
				// Only the first row is updated; with no rows a new Settings row is inserted, so
				// later reads find it.
				await (await _repo.GetAllAsync())
					.HeadOrNone()
					.Match(
						async settings =>
						{
							settings.UserSettings = JsonConvert.SerializeObject(userSettings);
							await _repo.UpdateAsync(settings);
							_currentSettings = userSettings;
						},
						async () =>
						{
							var newSettings = new Settings
							{
								UserSettings = JsonConvert.SerializeObject(userSettings)
							};
							await _repo.InsertAsync(newSettings);
							_currentSettings = userSettings;
						}
					);
			}
			finally
			{
				_semaphore.Release();
			}
		}

		public async Task<Option<UsageHistoryItem[]>> GetUsageHistory()
		{
			var settings = await GetSettingsAsync();
			// A null history gives Some of an empty array, so the result is never None.
			return settings.UsageHistory ?? [];
		}

		public async Task UpdateUsageHistory(UsageHistoryItem usageHistory)
		{
			var lastUsageHistory = (await GetSettingsAsync()).UsageHistory ?? [];
			var updatedHistory = lastUsageHistory.Concat([usageHistory]);
			var settings = await GetSettingsAsync();
			// Sorts newest first, groups equal dates and keeps the seven most recent distinct
			// dates with all their items, so with entries on nine dates, those on the two oldest
			// are dropped.
			var updateSettings = settings with { UsageHistory = [.. updatedHistory.OrderByDescending(item => item.Date).GroupBy(item => item.Date).Take(7).Bind(group => group)] };
			await UpdateSettings(updateSettings);
		}

		private static UserSettings GetDefaultUserSettings()
		{
			return new UserSettings(
				ForceFullSync: false,
				UploadWhenOnline: false,
				Autosave: false,
				AutosaveIsSetByUser: false,
				LastUpload: 0L,
				LastDownload: 0L,
				TaskCardViewActive: false,
				TaskDefinitionFilter: 0L,
				TasksSortField: TasksSortFields.DueDate,
				TasksSortDirection: TasksSortDirection.Descending,
				TasksSortFieldCustomProperty: null,
				Language: "en",
				DataGridConfig: null,
				ExportToPDFDelay: Constants.DEFAULT_EXPORT_TO_PDF_DELAY,
				ItemsDownloadLimit: 0,
				AvailableItems: new Dictionary<long, long>(),
				[]
			);
		}
	}
}
