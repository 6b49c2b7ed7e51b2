using System.Windows;
using ToastNotifications.Position;

namespace TelvoLia.SDK.UI.Views.ToastNotification;

/// <summary>
/// Places the toasts in a corner of the main window, offsetX and offsetY in from its edges.
/// </summary>
public class MainWindowPositionProvider(Window mainWindow, Corner corner, double offsetX, double offsetY)
    : WindowPositionProvider(mainWindow, corner, offsetX, offsetY);
