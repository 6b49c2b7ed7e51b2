namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class Users
	{
		/// <summary>
		///	Endpoint de la información del usuario a quien le pertenece el access token
		/// </summary>
		public static string Me => "{0}/gw/v{1}/users/me";

		/// <summary>
		///	Endpoint configuración del portal
		/// </summary>
		public static string PortalSettings
			=> "{0}/gw/v{1}/users/me/portal/settings{2}";

		/// <summary>
		///	Endpoint para obtener la configuración de sincronización del usuario
		/// </summary>
		public static string SyncInfo => "{0}/gw/v{1}/users/me/device-sync-info";
	}
}
