namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	/// <summary>
	/// The gw path segment that the endpoint templates also spell out literally.
	/// </summary>
	public const string ApiPrefix = "gw";
}
