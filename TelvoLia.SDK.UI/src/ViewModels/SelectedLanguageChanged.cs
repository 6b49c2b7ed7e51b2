/*
 * Carries one change of selected language, pairing the newly chosen language with the one it
 * replaced.
 */
using LanguageExt;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using static LanguageExt.Prelude;
using Language = TelvoLia.SDK.DTO.Language;
using Task = System.Threading.Tasks.Task;

namespace TelvoLia.SDK.UI.ViewModels;

/// <summary>
/// As a record, two instances compare equal when both languages match.
/// </summary>
public record SelectedLanguageChanged(Language NewValue, Language PreviousValue);
