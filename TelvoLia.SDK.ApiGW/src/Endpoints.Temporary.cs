namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class Temporary
	{
		/// <summary>
		///	Endpoint para la subida de archivos temporales
		/// </summary>
		public static string TemporaryFiles => "{0}/gw/v{1}/temporary-files";
	}
}
