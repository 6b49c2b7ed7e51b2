namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class Dashboards
	{
		/// <summary>
		/// Endpoint para generar la lista de dashboards
		/// </summary>
		public static string List => "{0}/dashboards/api/v9/users/me/reports";
	}
}
