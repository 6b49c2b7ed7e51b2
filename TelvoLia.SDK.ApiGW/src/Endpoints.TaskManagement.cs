namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class TaskManagement
	{
		/// <summary>
		///	Endpoint para obtener la metainformación del portal
		/// </summary>
		public static string Metadata => "{0}/gw/v{1}/task-definitions/meta";

		/// <summary>
		///	Endpoint de las asignadas para la portada de gestión
		/// </summary>
		public static string Assignees => "{0}/gw/v{1}/tasks/filter/assignee";

		/// <summary>
		///	Endpoint de los filtros de contacto asociados a una definición de tarea específica
		/// </summary>
		public static string ContactFilters => "{0}/gw/v{1}/task-definitions/{2}/contact-filters";

		/// <summary>
		///	Endpoint para obtener los contactos de una definición de tarea
		/// </summary>
		public static string Contacts => "{0}/gw/v{1}/task-definitions/{2}/contacts";

		/// <summary>
		///	Endpoint para obtener los valores de los filtros de contactos
		/// </summary>
		public static string ContactFilterValues => "{0}/gw/v{1}/contact-filters/{2}/values";

		/// <summary>
		///	Endpoint del listado de tareas
		/// </summary>
		public static string TasksList => "{0}/gw/v{1}/tasks/list";

		/// <summary>
		///	Endpoint del historico de una tarea
		/// </summary>
		public static string TaskHistory => "{0}/gw/v{1}/tasks/{2}/history{3}";

		/// <summary>
		///	Endpoint para obtener los valores de las propiedades
		/// </summary>
		public static string PropertyValues => "{0}/gw/v{1}/task-properties/{2}/values{3}";
	}
}
