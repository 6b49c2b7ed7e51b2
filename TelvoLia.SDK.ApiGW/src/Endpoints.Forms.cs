namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class Forms
	{
		/// <summary>
		///	Endpoint para obtener los metadatos de los formularios
		/// </summary>
		public static string FormsMetadata => "{0}/gw/v{1}/forms{2}";

		/// <summary>
		///	Endpoint para obtener los metadatos de un formulario
		/// </summary>
		public static string FormMetadata => "{0}/gw/v{1}/forms/{2}";

		/// <summary>
		///	Endpoint para obtener las respuestas del formularios
		/// </summary>
		public static string FormResponses => "{0}/gw/v{1}/forms/{2}/responses{3}";
		/// <summary>
		/// There is no id slot here; only the base URL {0} and the version {1} are filled in.
		/// </summary>
		public static string FormsModifiedMetadata => "{0}/gw/v{1}/forms/modified";
	}
}
