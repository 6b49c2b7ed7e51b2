/*
 * Width, height and window state that MainViewModel saves and restores as JSON.
 */
using System.Windows;

namespace TelvoLia.SDK.UI.ViewModels;

public record struct WindowSizeAndState(double Width, double Height, WindowState State);
