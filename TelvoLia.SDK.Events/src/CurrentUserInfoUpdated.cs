/*
 * Event record that carries the updated current-user details as one payload.
 */
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Events;

public record CurrentUserInfoUpdated(CurrentUserInfo UserInfo);
