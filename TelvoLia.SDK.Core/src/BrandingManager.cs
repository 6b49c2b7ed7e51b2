/*
 * Keeps the app's brand color and logo bytes in memory and stores them through the injected file
 * manager under "storage", as "logoFile" and "appColorFile". LoadLastAppliedAsync reads both back,
 * falling back to "#1b7899" when no color file exists and then mapping two older blue values to
 * that default. UpdateBranding writes the current values back. ClearLogo deletes only the stored
 * logo file and leaves LogoImage in memory as it is.
 */
using System.Text;
using LanguageExt;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.DAL;

namespace TelvoLia.SDK.Core;

public class BrandingManager : IBrandingManager
{
    public string AppColor { get; set; }
    public byte[] LogoImage { get; set; }

    /// <summary>
    /// AppColor must already be set, for example by LoadLastAppliedAsync, because Equals is called
    /// on it; the comparison ignores case, so "#2467bd" also counts as a default color.
    /// </summary>
    public bool IsDefaultColor => AppColor.Equals("#1b7899", StringComparison.OrdinalIgnoreCase)
                                    || AppColor.Equals("#1565c0", StringComparison.OrdinalIgnoreCase)
                                    || AppColor.Equals("#2467BD", StringComparison.OrdinalIgnoreCase);

    private IFileManager _brandingFileManager;

    public BrandingManager(IFileManager brandingFileManager)
    {
        _brandingFileManager = brandingFileManager;
    }

    public async Task LoadLastAppliedAsync(CancellationToken cancellationToken = default)
    {
        // Reset first so that a missing logo file leaves null instead of a logo loaded earlier.
        LogoImage = null;
        var logoOption = await _brandingFileManager.GetFileAsByteArray("storage", "logoFile",
            cancellationToken);
        logoOption.IfSome(x => LogoImage = x);

        var colorOption = await _brandingFileManager.GetFileAsByteArray("storage", "appColorFile",
            cancellationToken);
        // The color file holds the color text as ASCII bytes.
        AppColor = colorOption.Match(c => Encoding.ASCII.GetString(c), () => "#1b7899");
        UpgradeColorIfNeeded();
    }

    public void UpdateBranding(CancellationToken cancellationToken)
    {
        // A null logo skips the write, so any logo file already stored stays in place; only the
        // color is always written.
        if (LogoImage != null)
        {
            _brandingFileManager.AddOrUpdateFile("storage", "logoFile", LogoImage, string.Empty,
                cancellationToken);
        }

        _brandingFileManager.AddOrUpdateFile("storage", "appColorFile", Encoding.ASCII.GetBytes(AppColor),
            string.Empty, cancellationToken);
    }

    public void ClearLogo()
    {
        if (_brandingFileManager.FileExists("storage", "logoFile"))
            _brandingFileManager.DeleteFile("storage", "logoFile");
    }

    private void UpgradeColorIfNeeded()
    {
        // We assume that if the color is blue, then user changed SDK nuget, so we reset to default.
        if (AppColor.Equals("#1565c0", StringComparison.OrdinalIgnoreCase) ||
            AppColor.Equals("#2467BD", StringComparison.OrdinalIgnoreCase))
            AppColor = "#1b7899";
    }
}
