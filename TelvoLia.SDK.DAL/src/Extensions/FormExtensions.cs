/*
 * Builds a new response label from fixed text and the suffix, without reading the form.
 */
using TelvoLia.SDK.DTO.Entities.Forms;

namespace TelvoLia.SDK.DAL.Extensions;

public static class FormExtensions
{
    #region Public Methods

    public static string GetNewResponseLabel(this Form self, string suffix) => $"New response {suffix}";

    #endregion Public Methods
}
