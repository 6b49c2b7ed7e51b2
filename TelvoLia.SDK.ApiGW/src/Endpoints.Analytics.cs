/*
 * Holds the Google Analytics 4 Measurement Protocol collect URL as a constant.
 */
namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class Analytics
	{
		public const string GA4 = "https://www.google-analytics.com/mp/collect?measurement_id=<MEASUREMENT_ID>&api_secret=<API_SECRET>";
	}
}
