namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class Resources
	{
		/// <summary>
		///	Endpoint para obtener los SharedResources
		/// </summary>
		public static string SharedResources
			=> "{0}/gw/v{1}/resources{2}";
	}
}
