namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class TaskDefinitions
	{
		/// <summary>
		///	Endpoint para obtener todas las definiciones de tarea
		/// </summary>
		public static string AllTasksDefinitions
			=> "{0}/gw/v{1}/task-definitions{2}";

		/// <summary>
		///	Endpoint para obtener una definicion de tarea
		/// </summary>
		public static string TasksDefinition
			=> "{0}/gw/v{1}/task-definitions/{2}";

		/// <summary>
		///	(Backsync) Devuelve los permisos de una definición de tarea para el almacenamiento offline.
		/// </summary>
		public static string TasksDefinitionPermits
			=> "{0}/gw/v{1}/task-definitions/{2}/permits";

		/// <summary>
		///	Endpoint para obtener las tareas de una definición
		/// </summary>
		public static string TasksDefinitionTasks
			=> "{0}/gw/v{1}/task-definitions/{2}/tasks{3}";
	}
}
