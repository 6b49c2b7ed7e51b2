namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class Models
	{
		/// <summary>
		///	Endpoint para obtener los cambios sobre los modelos
		/// </summary>
		public static string Modified => "{0}/gw/v{1}/models/modified";

		/// <summary>
		///	Endpoint para obtener las columnas sobre un modelo
		/// </summary>
		public static string Columns => "{0}/gw/v{1}/models/{2}/columns";
		/// <summary>
		/// The {3} slot is appended right after the path with no separator, so pass an empty string
		/// or text that starts with its own "?" or "/". For example, "?page=2" gives
		/// ".../values/deleted?page=2".
		/// </summary>
		public static string ValuesDeleted => "{0}/gw/v{1}/models/{2}/values/deleted{3}";
		public static string Values => "{0}/gw/v{1}/models/{2}/values{3}";

		/// <summary>
		///	Endpoint para obtener las columnas de una vista
		/// </summary>
		public static string ViewColumns => "{0}/gw/v{1}/models/views/{2}/columns";
		public static string Filtered => "{0}/gw/v{1}/models/{2}/filtered";
		public static string FilteredValues => "{0}/gw/v{1}/models/{2}/filtered/values";
		public static string ViewValuesDeleted => "{0}/gw/v{1}/models/views/{2}/values/deleted{3}";
		/// <summary>
		/// As with model values, {2} is a view id and {3} is a raw suffix that may be empty.
		/// </summary>
		public static string ViewValues => "{0}/gw/v{1}/models/views/{2}/values{3}";
		public static string ViewFiltered => "{0}/gw/v{1}/models/views/{2}/filtered";
		public static string ViewFilteredValues => "{0}/gw/v{1}/models/views/{2}/filtered/values";
	}
}
