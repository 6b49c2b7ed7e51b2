/*
 * Event records that ask for dialogs to be shown, each carrying its text and optional button
 * callbacks that default to null.
 */
using System;

namespace TelvoLia.SDK.Events;

/// <summary>
/// OkAction is the only required callback here, so every request must supply a handler for the
/// positive action.
/// </summary>
public record CustomCancelDialogRequested(string Message, string Title, string PositiveActionTitle, string NegativeActionTitle, Action OkAction, Action? CancelAction = null);

public record ErrorDialogRequested(string Message, Action? OkAction = null);

public record OkCancelDialogRequested(string Message, string? Title = null, Action? OkAction = null, Action? CancelAction = null);

public record CustomDialogRequested(string MessageKey, string TitleKey, string LeftButtonTitleKey, string RightButtonTitleKey, Action? LeftButtonAction = null, Action? RightButtonAction = null);

public record SuccessDialogRequested(string Message, Action? OkAction = null);
