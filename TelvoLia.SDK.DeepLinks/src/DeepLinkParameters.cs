/*
 * Names the parameters a deep link can carry, from server and portal through forms, tasks and
 * response actions.
 */
namespace TelvoLia.SDK.DeepLinks;

public enum DeepLinkParameters
{
    Any,
    Server,
    Portal,
    Sync,
    Nosync,
    Tasks,
    Task_Id,
    Task_View,
    Admin_View,
    Form,
    Forms,
    Response,
    New,
    View,
    Edit
}
