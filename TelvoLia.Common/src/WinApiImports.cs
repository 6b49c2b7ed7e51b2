/*
 * Wraps Windows-specific lookups used by the application. Native calls cover connectivity, the
 * hardware profile, the foreground window and the downloads folder, while WMI and DeviceId supply
 * machine identity. Process checks detect a second instance, and registry settings are read under
 * a fixed software key. IsAppInstalledJustForMe decides whether several readers use the
 * current-user or the local-machine hive, while the launch-option readers and cleaners always use
 * the current-user hive.
 */
using DeviceId;
using DeviceId.Formatters;
using LanguageExt;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using DeviceId.Components;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO;
using static LanguageExt.Prelude;

namespace TelvoLia.Common;

public static class WinApiImports
{
    [DllImport("wininet.dll")]
    private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetCurrentHwProfile(IntPtr fProfile);

    /// <summary>
    /// Sequential layout with fixed-length inline strings of 39 and 80 characters lets the
    /// marshaller copy the struct to and from the buffer that GetCurrentHwProfile fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private class HWProfile
    {
        public int dwDockInfo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 39)]
        public string szHwProfileGuid;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szHwProfileName;
    }

    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern Int32 GetWindowThreadProcessId(IntPtr handle, out int processId);

    public static bool IsInternetConnectionAvaliable()
    {
        bool result = InternetGetConnectedState(out _, 0);

        return result;
    }

    /// <summary>
    /// Copies an empty struct into unmanaged memory, lets the native call fill it, reads it back
    /// and frees the block. Braces and hyphens are then removed, so "{AB-CD}" becomes "ABCD". A
    /// failed call yields an empty string.
    /// </summary>
    public static string GetHardwareProfile()
    {
        string guid = string.Empty;
        IntPtr data = Marshal.AllocHGlobal(123);
        HWProfile myHWP = new HWProfile();
        Marshal.StructureToPtr(myHWP, data, false);

        if (GetCurrentHwProfile(data))
        {
            Marshal.PtrToStructure(data, myHWP);
            guid = myHWP.szHwProfileGuid.ToString();
        }

        Marshal.FreeHGlobal(data);

        return guid.Replace("{", string.Empty)
            .Replace("}", string.Empty)
            .Replace("-", string.Empty);
    }

    /// <summary>
    /// Computed once during type initialization from the processor id, motherboard serial, system
    /// drive serial and system UUID, then served as the cached string.
    /// </summary>
    public static string DeviceId { get; } = new DeviceIdBuilder()
        .OnWindows(windows => windows
            .AddProcessorId()
            .AddMotherboardSerialNumber()
            .AddSystemDriveSerialNumber()
            .AddSystemUuid())
        .ToString();

    public static string GetDeviceModel()
    {
        // WMI exists on Windows only; elsewhere the model is unknown, as when WMI has no answer.
        if (!OperatingSystem.IsWindows()) return "Unknown";
        return new ManagementObjectSearcher("SELECT Model FROM Win32_ComputerSystem")
            .Get()
            .Cast<ManagementObject>()
            .HeadOrNone()
            .Match(obj => obj.Properties.Cast<PropertyData>().HeadOrNone().Match(propertyData => propertyData.Value,
                    () => "Unknown"),
                () => "Unknown")
            .ToString();
    }

    /// <summary>
    /// True only when the foreground window belongs to this process; no foreground window gives
    /// false.
    /// </summary>
    public static bool IsApplicationActive()
    {
        IntPtr foregroundWindow = GetForegroundWindow();

        if (foregroundWindow == IntPtr.Zero)
        {
            return false;
        }

        int currentProcessId = Process.GetCurrentProcess().Id;
        GetWindowThreadProcessId(foregroundWindow, out int foregroundWindowProcessId);

        return foregroundWindowProcessId == currentProcessId;
    }

    /// <summary>
    /// The count includes the current process, hence the test for more than one. Processes with the
    /// same name in other sessions are ignored.
    /// </summary>
    public static bool ProcessAlreadyRunning()
    {
        var currentProcess = Process.GetCurrentProcess();
        int currentSessionId = currentProcess.SessionId;
        var procCollection = Process.GetProcesses()
            .Count(p => p.ProcessName == currentProcess.ProcessName && p.SessionId == currentSessionId);

        return procCollection > 1;
    }

    public static bool IsAppInstalledJustForMe()
    {
        string myAssemblyPath = Assembly.GetExecutingAssembly().Location;

        var localAppDataDirInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        var myAssemblyDirInfo = new DirectoryInfo(Path.GetDirectoryName(myAssemblyPath));

        return localAppDataDirInfo.IsBaseOf(myAssemblyDirInfo);
    }

    /// <summary>
    /// A per-user install follows only the current-user flag. A machine install needs the machine
    /// flag at 1 and the user flag either at 1 or absent, so a user value of 0 overrides it.
    /// Example: machine 1 with user absent gives true, and machine 1 with user 0 gives false.
    /// </summary>
    public static bool NeedToEraseUserData()
    {
        bool isInstalledForMe = IsAppInstalledJustForMe();
        var pcKey = Registry.LocalMachine.GetKey("Software\\FORM.com");

        bool erasePCUserData = pcKey
            .GetInteger("EraseUserData")
            .Match(
                val => val == 1,
                () => false);

        var userKey = Registry.CurrentUser.GetKey("Software\\FORM.com");

        bool eraseUserUserData = userKey
            .GetInteger("EraseUserData")
            .Match(
                val => val == 1,
                () => false);

        return isInstalledForMe
            ? eraseUserUserData
            : erasePCUserData && (eraseUserUserData || !userKey.ValueExists("EraseUserData"));
    }

    public static void ClearUserDataEraseFlag()
    {
        // Opens the key writable, creating it when missing, and disposes it after writing.
        var key = Registry.CurrentUser.GetKey("Software\\FORM.com", true)
            .Match(
                k => k,
                () => Registry.CurrentUser.CreateSubKey("Software\\FORM.com", true));

        try
        {
            key.SetValue("EraseUserData", "0");
        }
        finally
        {
            key?.Dispose();
        }
    }
   
    /// <summary>
    /// Defaults to true when the key or value is missing or the value is not a DWORD. When the
    /// value is a DWORD, only exactly 1 keeps checking on, so 0 turns it off.
    /// </summary>
    public static bool AutomaticallyCheckForAppUpdates()
    {
        var key = IsAppInstalledJustForMe() ? Registry.CurrentUser : Registry.LocalMachine;

        using var regKey = key.OpenSubKey("Software\\FORM.com");
        if (regKey?.GetValue("CheckForUpdatesEnabled") is int intValue)
        {
            return regKey != null && intValue == 1;
        }

        return true;
    }

    /// <summary>
    /// Machine-wide installs always report false; per-user installs need UpdateSilently stored as a
    /// DWORD 1.
    /// </summary>
    public static bool GetSilentUpdateState()
    {
        var key = IsAppInstalledJustForMe() ? Registry.CurrentUser : Registry.LocalMachine;

        if (key != Registry.CurrentUser)
        {
            return false;
        }

        using var regKey = key.OpenSubKey("Software\\FORM.com");
        if (regKey?.GetValue("UpdateSilently") is int intValue)
        {
            return regKey != null && intValue == 1;
        }

        return false;
    }
    
    /// <summary>
    /// Returns None when the key is missing or all four values are blank. Otherwise each blank
    /// value becomes None, and a non-numeric PortalId becomes None. IsSSO is Some(true) only for
    /// the text SAML and None for any other auth type.
    /// </summary>
    public static Option<LaunchOptions> GetLaunchOptions()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey("Software\\FORM.com", true);

        if (key == null)
        {
            return None;
        }

        var serverName = (string)(key.GetValue("ServerName") ?? string.Empty);
        var dbId = (string)(key.GetValue("PortalId") ?? string.Empty);
        var authType = (string)(key.GetValue("AuthType") ?? string.Empty);
        var userName = (string)(key.GetValue("User") ?? string.Empty);

        if (string.IsNullOrWhiteSpace(serverName) &&
            string.IsNullOrWhiteSpace(dbId) &&
            string.IsNullOrWhiteSpace(authType) &&
            string.IsNullOrWhiteSpace(userName))
        {
            return None;
        }

        return new LaunchOptions
        {
            ServerName = string.IsNullOrWhiteSpace(serverName) ? None : Some(serverName),
            PortalId = string.IsNullOrWhiteSpace(serverName) ?
                None : long.TryParse(dbId, out long dbIdValue) ?
                    Some(dbIdValue) : None,
            IsSSO = string.IsNullOrWhiteSpace(authType) ? None : authType == "SAML" ? Some(true) : None,
            User = string.IsNullOrWhiteSpace(userName) ? None : Some(userName)
        };
    }

    /// <summary>
    /// Passing false lets values that are already absent be skipped without an exception.
    /// </summary>
    public static void CleanLaunchOptions()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey("Software\\FORM.com", true);

        key.DeleteValue("ServerName", false);
        key.DeleteValue("PortalId", false);
        key.DeleteValue("AuthType", false);
        key.DeleteValue("User", false);
    }
    
    /// <summary>
    /// Held as a static field rather than readonly because SHGetKnownFolderPath takes it by ref.
    /// </summary>
    private static Guid _downloadsFolderGuid = new ("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern int SHGetKnownFolderPath(
        ref Guid id, int flags, IntPtr token, out IntPtr path);

    /// <summary>
    /// The native call allocates the path string. The finally block frees it with FreeCoTaskMem
    /// after it is copied into a managed string, including when the call throws.
    /// </summary>
    public static string GetDownloadsPath()
    {
        IntPtr outPath = IntPtr.Zero;

        try
        {
            SHGetKnownFolderPath(ref _downloadsFolderGuid, 0, IntPtr.Zero, out outPath);

            return Marshal.PtrToStringUni(outPath);
        }
        finally
        {
            Marshal.FreeCoTaskMem(outPath);
        }
    }
}
