/*
 * Response actions for form links; a form-only link gets None.
 */
namespace TelvoLia.SDK.DeepLinks;

public enum ResponseActions
{
    View,
    Edit,
    New,
    None
}
