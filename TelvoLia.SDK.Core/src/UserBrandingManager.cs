/*
 * Applies portal branding on top of an IBrandingManager, which holds the AppColor and LogoImage
 * values this class exposes. DownloadAndUpdateAsync fetches the logo, stores or removes the logo
 * file, takes the color from the native-color function, saves both through the wrapped manager and
 * publishes BrandChanged. LoadAsync builds the same state from the stored logo file and the native
 * color without downloading. LoadLastAppliedAsync uses only the wrapped manager's saved color and
 * logo.
 */
using Serilog;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;

namespace TelvoLia.SDK.Core;

public class UserBrandingManager : IUserBrandingManager
{
    private readonly IEventBus _eventBus;
    private readonly IBrandingManager _brandingManager;
    private readonly ILogger _logger;
    private readonly IApiGW _apiGW;
    private readonly IFileManager _brandingFileManager;
    private readonly Func<string> _getNativeAppColor;
    
    public string AppColor
    {
        get => _brandingManager.AppColor;
        set => _brandingManager.AppColor = value;
    }

    public byte[] LogoImage
    {
        get => _brandingManager.LogoImage;
        set => _brandingManager.LogoImage = value;
    }

    public UserBrandingManager(IEventBus eventBus,
        IBrandingManager brandingManager,
        IApiGW apiGW,
        IFileManager brandingFileManager,
        Func<string> getNativeAppColor,
        ILogger logger)
    {
        _eventBus = eventBus;
        _brandingManager = brandingManager;
        _apiGW = apiGW;
        _brandingFileManager = brandingFileManager;
        _getNativeAppColor = getNativeAppColor;
        _logger = logger;
    }

    /// <summary>
    /// Same three values as BrandingManager.IsDefaultColor, read from the wrapped manager's
    /// AppColor.
    /// </summary>
    public bool IsDefaultColor => AppColor.Equals("#1b7899", StringComparison.OrdinalIgnoreCase)
        || AppColor.Equals("#1565c0", StringComparison.OrdinalIgnoreCase)
        || AppColor.Equals("#2467BD", StringComparison.OrdinalIgnoreCase);

    public async Task DownloadAndUpdateAsync(string logoUrl, CancellationToken cancellationToken = default)
    {
        byte[] logo = null;
        // A null or empty URL skips the download and ends up like a failed one: the stored logo is
        // removed.
        if (!string.IsNullOrEmpty(logoUrl))
        {
            logo = await _apiGW.GetPortalLogoAsync(_logger, logoUrl, cancellationToken);
        }

        if (logo is null)
        {
            // This file is deleted directly first; ClearLogo then asks the wrapped manager, which
            // checks for the file before deleting it.
            if (_brandingFileManager.FileExists("storage", "logoFile"))
            {
                await _brandingFileManager.DeleteFile("storage", "logoFile");
            }

            ClearLogo();
        }
        else
        {
            await _brandingFileManager.AddOrUpdateFile("storage", "logoFile", logo, string.Empty, cancellationToken);
        }

        // The color always comes from the native-color function; any previously saved color is not
        // consulted here.
        AppColor = NativeAppColorOrDefault();
        UpgradeColorIfNeeded();
        // Set only after the file work; when null, the wrapped manager's UpdateBranding writes
        // just the color file.
        LogoImage = logo;

        UpdateBranding(cancellationToken);

        // Published after saving, with the final color and logo, so subscribers see what was
        // stored.
        _eventBus.Publish(new BrandChanged(AppColor, LogoImage));
    }

    private string NativeAppColorOrDefault()
    {
        var nativeColor = _getNativeAppColor.Invoke();
        // A null or empty native color gives the default "#1b7899".
        return string.IsNullOrEmpty(nativeColor) ? "#1b7899" : nativeColor;
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        LogoImage = null;

        var logoOption = await _brandingFileManager.GetFileAsByteArray("storage", "logoFile", cancellationToken);
        logoOption.IfSome(x => LogoImage = x);
        AppColor = NativeAppColorOrDefault();
        UpgradeColorIfNeeded();

        // Writes the native color back to storage, plus the loaded logo bytes when a logo file
        // existed.
        _brandingManager.UpdateBranding(cancellationToken);
    }

    public Task LoadLastAppliedAsync(CancellationToken cancellationToken = default)
    {
        return _brandingManager.LoadLastAppliedAsync(cancellationToken);
    }

    /// <summary>
    /// Same mapping as in BrandingManager; case is ignored, so "#2467bd" also becomes "#1b7899".
    /// </summary>
    private void UpgradeColorIfNeeded()
    {
        // We assume that if the color is blue, then user changed SDK nuget, so we reset to default.
        if (AppColor.Equals("#1565c0", StringComparison.OrdinalIgnoreCase)
            || AppColor.Equals("#2467BD", StringComparison.OrdinalIgnoreCase))
            AppColor = "#1b7899";
    }

    public void UpdateBranding(CancellationToken cancellationToken)
    {
        _brandingManager.UpdateBranding(cancellationToken);
    }

    public void ClearLogo()
    {
        _brandingManager.ClearLogo();
    }
}
