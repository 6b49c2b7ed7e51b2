namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class Responses
	{
		/// <summary>
		///	Endpoint para obtener GetOnlineId
		/// </summary>
		public static string GetOnlineId => "{0}/gw/v{1}/responses{2}";

		/// <summary>
		///	Endpoint para actualizar una respuesta
		/// </summary>
		public static string UpdateExisting => "{0}/gw/v{1}/responses/{2}";

		/// <summary>
		///	Endpoint para obtener una respuesta
		/// </summary>
		public static string Get => "{0}/gw/v{1}/responses/{2}";

		/// <summary>
		///	Endpoint para obtener el apiUrl de una respuesta
		/// </summary>
		public static string Url => "{0}/gw/v{1}/responses/{2}/url";

		/// <summary>
		///	Endpoint para eliminar una respuesta
		/// </summary>
		public static string Delete => "{0}/gw/v{1}/responses/{2}";

		/// <summary>
		///	Endpoint para obtener los archivos asociados a una respuesta
		/// </summary>
		public static string FilesMetadata => "{0}/gw/v{1}/responses/{2}/files";

		/// <summary>
		///	Endpoint para obtener un archivo asociado a una respuesta
		/// </summary>
		public static string File => "{0}/gw/v{1}/responses/{2}/file{3}";

		/// <summary>
		///	Endpoint para insertar un resultados en una respuesta
		/// </summary>
		public static string Results => "{0}/gw/v{1}/responses/{2}/results{3}";
	}
}
