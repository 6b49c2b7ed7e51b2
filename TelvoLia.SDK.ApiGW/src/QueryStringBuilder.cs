/*
 * Builds URL query strings. Create returns an empty collection from HttpUtility whose ToString
 * URL-encodes the pairs, AddParameter appends to it fluently, and Build optionally prefixes "?".
 */
using System;
using System.Collections.Specialized;
using System.Web;

namespace TelvoLia.SDK.ApiGW
{
    public static class QueryStringBuilder
    {
        public static NameValueCollection Create() => HttpUtility.ParseQueryString(string.Empty);

        public static NameValueCollection AddParameter(this NameValueCollection paramsCollection, string key, object value)
        {
            if (value is null)
                throw new ArgumentNullException(nameof(value));
            var valueStr = value.ToString();
            // Lower-cases booleans, so true is sent as "true" rather than "True".
            if (value.GetType() == typeof(bool))
            {
                valueStr = valueStr.ToLower();
            }
            // Add keeps both values when a key already exists instead of replacing it.
            paramsCollection.Add(key, valueStr);
            return paramsCollection;
        }

        public static string Build(this NameValueCollection paramsCollection, bool addLeadingQuerySymbol = true)
        {
            var queryStringLeadingSymbol = addLeadingQuerySymbol ? "?" : string.Empty;
            // An empty collection gives just "?" by default.
            return $"{queryStringLeadingSymbol}{paramsCollection.ToString()}";
        }
    }
}
