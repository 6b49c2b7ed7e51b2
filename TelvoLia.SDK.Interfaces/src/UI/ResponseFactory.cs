/*
 * Builds a response view model for a form, a response and an edit flag.
 */
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Interfaces.UI.Forms;

namespace TelvoLia.SDK.Interfaces.UI;

public delegate IResponseViewModel ResponseFactory(IFormViewModel formVM, FormResponse response, bool editAllowed);
