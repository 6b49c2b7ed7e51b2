/*
 * Holds camera screen state: a barcode-mode flag that notifies bound listeners on every set, even
 * an unchanged value, plus file name and barcode values that raise no notification.
 */
using Serilog;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI.Gallery;

namespace TelvoLia.SDK.UI.ViewModels.Gallery;

public class CameraViewModel : ViewModelBase, ICameraViewModel
{
    private bool _isBarCodeCameraMode;

    public CameraViewModel(IEventBus eventBus, IUserContext userContext, ILogger logger) : base(eventBus, userContext,
        logger)
    {

    }

    public bool IsBarCodeCameraMode
    {
        get => _isBarCodeCameraMode;
        set
        {
            _isBarCodeCameraMode = value;
            OnPropertyChanged(nameof(IsBarCodeCameraMode));
        }
    }

    public string? FileName { get; set; }

    public string? BarCode { get; set; }

    protected override ILogger CreateLogger(ILogger parentLogger)
    {
        // Uses the parent logger as is, adding no context of its own.
        return parentLogger;
    }
}
