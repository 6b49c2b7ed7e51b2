namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class Tasks
	{
		/// <summary>
		///	Endpoint para obtener y modificar una tarea
		/// </summary>
		public static string Task => "{0}/gw/v{1}/tasks/{2}";

		/// <summary>
		///	Endpoint para el backsync de tareas
		/// </summary>
		public static string TasksByOfflineIds => "{0}/gw/v{1}/tasks?offlineIds={2}";
	}
}
