/*
 * Declares two asynchronous update checks, each yielding NetSparkle's UpdateInfo.
 */
using System.Threading.Tasks;
using NetSparkle;

namespace TelvoLia.SDK.Interfaces;

public interface IAppUpdater
{
    Task<UpdateInfo> CheckForNewVersion();
    Task<UpdateInfo> CheckForNewVersionQuietly();
}
