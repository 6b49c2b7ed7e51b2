/*
 * Seven operation kinds, numbered 0 to 6 in declaration order.
 */
namespace TelvoLia.SDK.UI.EditHistory
{
    public enum OperationType
    {
        Rotate,
        HorizontalFlip,
        VerticalFlip,
        Crop,
        VectorMarkup,
        TextMarkup,
        ClearMarkup
    }
}
