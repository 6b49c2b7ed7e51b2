/*
 * Builds a history item view model, with flags for a creation item and for design.
 */
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks;

namespace TelvoLia.SDK.Interfaces.UI;

public delegate ITaskHistoryItemViewModel TaskHistoryItemFactory(TaskHistoryDTO model, bool isCreationItem, bool newHistoryDesign);
