namespace TelvoLia.SDK.ApiGW;

public static partial class Endpoints
{
	public static partial class ContactManager
	{
		/// <summary>
		///	Endpoint para obtener los cambios sobre los modelos del contact manager
		/// </summary>
		public static string Modified => "{0}/gw/v{1}/contact-manager/modified";

		/// <summary>
		///	Endpoint para obtener las columnas sobre un modelo de contact manager
		/// </summary>
		public static string Columns => "{0}/gw/v{1}/contact-manager/{2}/columns";
		/// <summary>
		/// The {3} slot is a raw suffix, either empty or starting with "?" or "/", because nothing
		/// separates it from "deleted".
		/// </summary>
		public static string ValuesDeleted => "{0}/gw/v{1}/contact-manager/{2}/values/deleted{3}";
		public static string Values => "{0}/gw/v{1}/contact-manager/{2}/values{3}";

		/// <summary>
		///	Endpoint para obtener las columnas de una vista de contact manager
		/// </summary>
		public static string ViewColumns => "{0}/gw/v{1}/contact-manager/views/{2}/columns";
		/// <summary>
		/// Views use the same rule: {2} is the view id and {3} is a suffix that may be empty.
		/// </summary>
		public static string ViewValuesDeleted => "{0}/gw/v{1}/contact-manager/views/{2}/values/deleted{3}";
		public static string ViewValues => "{0}/gw/v{1}/contact-manager/views/{2}/values{3}";
	}
}
