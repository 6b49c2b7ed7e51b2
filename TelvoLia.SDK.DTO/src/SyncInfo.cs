/*
 * Sync result record; SyncSubType can be None, unlike the other members.
 */
using System;
using LanguageExt;

namespace TelvoLia.SDK.DTO;

public record SyncInfo(
    SyncType SyncType,
    Option<SyncSubType> SyncSubType,
    SyncState SyncState,
    TimeSpan Duration);
