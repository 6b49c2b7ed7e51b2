/*
 * Declares branding state, an app color string and logo bytes, plus an async load of the last
 * applied values, an update and a logo clear.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TelvoLia.SDK.Interfaces;

public interface IBrandingManager
{
    string AppColor { get; set; }

    byte[] LogoImage { get; set; }

    bool IsDefaultColor { get; }

    Task LoadLastAppliedAsync(CancellationToken cancellationToken = default);

    void UpdateBranding(CancellationToken cancellationToken);

    void ClearLogo();
}
