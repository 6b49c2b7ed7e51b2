/*
 * Event records that signal an app close request, a change of user account, and the start and end
 * of user database updates.
 */
using LanguageExt;
using TelvoLia.SDK.DTO.Entities;

namespace TelvoLia.SDK.Events;

public record AppCloseRequested;

public record UserContextChanged(Option<Account> Account);

public record UserDatabaseUpdateStarted;

public record UserDatabaseUpdateCompleted;
