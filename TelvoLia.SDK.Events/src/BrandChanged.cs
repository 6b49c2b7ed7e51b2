/*
 * Immutable record pairing a color string with logo bytes; equality compares the array by
 * reference, not contents.
 */
namespace TelvoLia.SDK.Events
{
    public record BrandChanged(string AppColor, byte[] LogoImage);
}
