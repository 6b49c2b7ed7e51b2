namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class Logs
	{
		/// <summary>
		///	Endpoint para la subida de los logs
		/// </summary>
		public static string UploadLogs => "{0}/gw/v{1}/logs?deviceId={2}";
	}
}
