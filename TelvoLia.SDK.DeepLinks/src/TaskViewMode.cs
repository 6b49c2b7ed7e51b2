/*
 * Task display mode held by a task link: view or management.
 */
namespace TelvoLia.SDK.DeepLinks;

public enum TaskViewMode
{
    View,
    Management
}
