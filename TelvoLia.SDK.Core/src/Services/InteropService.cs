/*
 * Wraps Windows APIs and per-user registry values behind IInteropService. P/Invoke calls report
 * the hardware profile id, the internet connection state, the Downloads folder, and whether this
 * process owns the foreground window. A key under HKEY_CURRENT_USER holds the last app close time,
 * the bulk-action notification flags and the usage count. The class holds no state between calls;
 * writes go through SetRegistryValue, which opens the key or creates it if it is missing.
 */
using System.Runtime.InteropServices;
using LanguageExt;
using Microsoft.Win32;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.Services.Interop;

namespace TelvoLia.SDK.Core.Services;

public class InteropService : IInteropService
{
    [DllImport("wininet.dll")]
    private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetCurrentHwProfile(IntPtr fProfile);

    [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern int GetWindowThreadProcessId(IntPtr handle, out int processId);

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern int SHGetKnownFolderPath(ref Guid id, int flags, IntPtr token, out IntPtr path);

    /// <summary>
    /// Sequential layout and the inline string lengths 39 and 80 match the native HW_PROFILE_INFO
    /// fields that GetCurrentHwProfile fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    class HWProfile
    {
        public int dwDockInfo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 39)]
        public string szHwProfileGuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szHwProfileName;
    }

    /// <summary>
    /// Returns the profile GUID with braces and hyphens stripped, so a value like {AB-CD} becomes
    /// ABCD; if the call fails, the result is an empty string.
    /// </summary>
    public string GetHardwareProfile()
    {
        var guid = string.Empty;
        var buffer = Marshal.AllocHGlobal(123);
        var profile = new HWProfile();

        // The struct is copied into unmanaged memory for the call, and PtrToStructure then reads
        // the filled fields back into the same object.
        Marshal.StructureToPtr(profile, buffer, false);

        if (GetCurrentHwProfile(buffer))
        {
            Marshal.PtrToStructure(buffer, profile);
            guid = profile.szHwProfileGuid.ToString();
        }
        Marshal.FreeHGlobal(buffer);

        return guid.Replace("{", string.Empty).Replace("}", string.Empty).Replace("-", string.Empty);
    }

    public bool GetInternetConnectionState() => InternetGetConnectedState(out _, 0);

    /// <summary>
    /// The value is read as the long that DateTime.FromBinary expects; a missing key or value gives
    /// None.
    /// </summary>
    public Option<DateTime> GetLastAppCloseTime()
    {
        using var registryKey = Registry.CurrentUser.OpenSubKey("Software\\ExampleVendor.example", true);
        if (registryKey is null) return Prelude.None;

        var value = registryKey.GetValue("AppCloseTime");
        return value == null ? Prelude.None : DateTime.FromBinary((long)value);
    }

    /// <summary>
    /// True only when the foreground window belongs to this process; when there is no foreground
    /// window, the result is false.
    /// </summary>
    public bool IsApplicationActive()
    {
        var activatedHandle = GetForegroundWindow();

        if (activatedHandle == IntPtr.Zero) return false;

        var procId = System.Diagnostics.Process.GetCurrentProcess().Id;
        _ = GetWindowThreadProcessId(activatedHandle, out var activeProcId);

        return activeProcId == procId;
    }

    /// <summary>
    /// The shell allocates the returned string in COM task memory, so finally frees it with
    /// FreeCoTaskMem after copying; freeing a zero pointer does nothing.
    /// </summary>
    public string GetDownloadsPath()
    {
        var path = IntPtr.Zero;
        try
        {
            SHGetKnownFolderPath(ref Constants.DownloadsFolderGuid, 0, IntPtr.Zero, out path);
            return Marshal.PtrToStringUni(path);
        }
        finally
        {
            Marshal.FreeCoTaskMem(path);
        }
    }

    /// <summary>
    /// Reports the notification as shown without reading the registry.
    /// </summary>
    public bool IsBulkActionsFeatureNotificationShown() => true;

    public void SetBulkActionsFeatureNotificationShown()
    {
        SetRegistryValue("BulkActionsFeatureNotificationShown", 1);
    }

    /// <summary>
    /// Opens the key writable and creates it on first use; the caller receives the key object.
    /// </summary>
    private RegistryKey GetRootRegistryKey()
    {
        var registryKey = Registry.CurrentUser.OpenSubKey("Software\\ExampleVendor.example", true);

        return registryKey ?? Registry.CurrentUser.CreateSubKey("Software\\ExampleVendor.example", true);
    }

    public bool IsBulkActionsFeedbackNotificationShown() => true;

    public void SetBulkActionsFeedbackNotificationShown()
    {
        SetRegistryValue("BulkActionsFeedbackShown", 1);
    }

    private void SetRegistryValue(string valueName, object value)
    {
        var registryKey = GetRootRegistryKey();

        registryKey.SetValue(valueName, value);
    }

    /// <summary>
    /// A missing value counts as 0; the stored value is cast to int, matching the int written by
    /// SetBulkActionsUsageCount.
    /// </summary>
    public int GetBulkActionsUsageCount()
    {
        using var registryKey = GetRootRegistryKey();

        var result = registryKey.GetValue("BulkActionsUsageCount");

        return result == null ? 0 : (int)result;
    }

    public void SetBulkActionsUsageCount(int value)
    {
        SetRegistryValue("BulkActionsUsageCount", value);
    }
}
