// Stand-in for the DeviceId.Windows and DeviceId.Windows.Wmi packages (not served here): OnWindows
// and the processor id, motherboard serial number, system drive serial number and system UUID
// components that WinApiImports adds, written from those calls.
using DeviceId.Windows.Wmi.Components;

namespace DeviceId
{
    public class WindowsDeviceIdBuilder
    {
        private readonly DeviceIdBuilder _baseBuilder;

        public WindowsDeviceIdBuilder(DeviceIdBuilder baseBuilder)
        {
            _baseBuilder = baseBuilder ?? throw new ArgumentNullException(nameof(baseBuilder));
        }

        public WindowsDeviceIdBuilder AddComponent(string name, IDeviceIdComponent component)
        {
            _baseBuilder.AddComponent(name, component);
            return this;
        }
    }

    public static class DeviceIdBuilderWindowsExtensions
    {
        /// <summary>
        /// Runs the configuration only on Windows; elsewhere the builder is left as it is.
        /// </summary>
        public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> configure)
        {
            if (OperatingSystem.IsWindows() && configure is not null)
            {
                configure(new WindowsDeviceIdBuilder(builder));
            }

            return builder;
        }
    }

    public static class WindowsDeviceIdBuilderExtensions
    {
        public static WindowsDeviceIdBuilder AddProcessorId(this WindowsDeviceIdBuilder builder)
            => builder.AddComponent("ProcessorId", new WmiProcessorIdDeviceIdComponent());

        public static WindowsDeviceIdBuilder AddMotherboardSerialNumber(this WindowsDeviceIdBuilder builder)
            => builder.AddComponent("MotherboardSerialNumber", new WmiDeviceIdComponent("Win32_BaseBoard", "SerialNumber"));

        public static WindowsDeviceIdBuilder AddSystemDriveSerialNumber(this WindowsDeviceIdBuilder builder)
            => builder.AddComponent("SystemDriveSerialNumber", new WmiSystemDriveSerialNumberDeviceIdComponent());

        public static WindowsDeviceIdBuilder AddSystemUuid(this WindowsDeviceIdBuilder builder)
            => builder.AddComponent("SystemUUID", new WmiDeviceIdComponent("Win32_ComputerSystemProduct", "UUID"));
    }
}
