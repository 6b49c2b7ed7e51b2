namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class Auth
	{
		/// <summary>
		///	Endpoint para el reset del password del usuario
		/// </summary>
		public static string PasswordsRemider
			=> "{0}/gw/v{1}/auth/passwords/reminder";

		/// <summary>
		///	Endpoint para el update del password del usuario
		/// </summary>
		public static string PasswordsUpdater
			=> "{0}/gw/v{1}/auth/passwords/updater";

		/// <summary>
		///	Endpoint para obtener la configuración del portal
		/// </summary>
		public static string PortalsSettings
			=> "{0}/gw/v{1}/auth/portals/{2}/settings";

		/// <summary>
		/// Endpoint para guardar la configuración del usuario
		/// </summary>
		public static string Settings => "{0}/gw/v{1}/auth/settings";

		/// <summary>
		/// Endpoint para la gestión de Tokens
		/// </summary>
		public static string Tokens => "{0}/gw/v{1}/auth/tokens";
	}
}
