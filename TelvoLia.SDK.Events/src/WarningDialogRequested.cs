/*
 * Record with a required Message; Title and OkAction are null unless passed.
 */
using System;

namespace TelvoLia.SDK.Events;

public record WarningDialogRequested(
    string Message,
    string Title = null,
    Action OkAction = null);
