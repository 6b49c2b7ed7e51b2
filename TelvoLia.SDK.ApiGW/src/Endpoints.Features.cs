/*
 * Composite format templates that fetch one feature by path or several through a names query.
 */
namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class Features
	{
		public static string Feature => "{0}/gw/v{1}/features/{2}";
		public static string SeveralFeatures
			=> "{0}/gw/v{1}/features?names={2}";
	}
}
