/*
 * Classifies operation types: IsFlip is true just for horizontal and vertical flips, the only
 * types FlipOperation's constructor accepts.
 */
namespace TelvoLia.SDK.UI.EditHistory
{
    public static class OperationTypeExtensions
    {
        public static bool IsFlip(this OperationType operationType)
        {
            switch (operationType)
            {
                case OperationType.HorizontalFlip:
                case OperationType.VerticalFlip:
                    return true;
                default:
                    return false;
            }
        }
    }
}
