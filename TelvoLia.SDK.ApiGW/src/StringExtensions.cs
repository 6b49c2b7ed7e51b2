/*
 * Fills numbered placeholders in an endpoint URI template, e.g. "forms/{0}" with 5 gives
 * "forms/5".
 */
namespace TelvoLia.SDK.ApiGW
{
    public static class StringExtensions
    {
        public static string FormatEndpointUri(this string uriTemplateString, params object[] paramsArray) => string.Format(uriTemplateString, paramsArray);
    }
}
