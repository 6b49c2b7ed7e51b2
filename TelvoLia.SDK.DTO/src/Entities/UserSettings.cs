/*
 * Positional records hold a user's saved settings. UserSettings nests a DataGridConfig, which
 * holds arrays of per-column width and display-order entries, each keyed by task definition id,
 * managed flag and binding path.
 */
using System;
using System.Collections.Generic;
using TelvoLia.SDK.DTO.Stats;

namespace TelvoLia.SDK.DTO.Entities;

public record DataGridColumnResizeInfo(Int64 TaskDefinitionId, bool IsManaged, string BindingPath, double Width);

public record DataGridColumnOrderInfo(Int64 TaskDefinitionId, bool IsManaged, string BindingPath, int DisplayIndex);

/// <summary>
/// Record equality compares these arrays by reference, so two configs with identical entries in
/// separate arrays are unequal.
/// </summary>
public record DataGridConfig(DataGridColumnResizeInfo[] ColumnsResizeInfo, DataGridColumnOrderInfo[] ColumnsOrderingInfo);

/// <summary>
/// Equality likewise compares AvailableItems and UsageHistory by reference, not by contents.
/// </summary>
public record UserSettings(bool ForceFullSync,
                           bool UploadWhenOnline,
                           bool Autosave,
                           bool AutosaveIsSetByUser,
                           long LastUpload,
                           long LastDownload,
                           bool TaskCardViewActive,
                           long TaskDefinitionFilter,
                           TasksSortFields TasksSortField,
                           TasksSortDirection TasksSortDirection,
                           string TasksSortFieldCustomProperty,
                           string Language,
                           DataGridConfig DataGridConfig,
                           long ExportToPDFDelay,
                           int ItemsDownloadLimit,
                           IDictionary<long, long> AvailableItems,
                           UsageHistoryItem[] UsageHistory);
