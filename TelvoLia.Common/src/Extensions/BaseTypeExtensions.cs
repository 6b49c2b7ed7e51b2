/*
 * Maps a column base type to the .NET type that holds its values and to the database column type
 * name, throwing ArgumentException for any other enum value.
 */
using System;
using TelvoLia.SDK.DTO;

namespace TelvoLia.Common.Extensions;

public static class BaseTypeExtensions
{
	private const string Numeric = "NUMERIC";
	private const string Integer = "INTEGER";
	private const string Text = "TEXT";

	extension(BaseType baseType)
	{
		public Type SystemType
		{
			get
			{
				// Value types map to nullable forms so empty column values can be held; Date is
				// held as long?, matching its INTEGER storage.
				return baseType switch
				{
					BaseType.Boolean => typeof(bool?),
					BaseType.Long => typeof(long?),
					BaseType.Decimal => typeof(decimal?),
					BaseType.Int => typeof(int?),
					BaseType.Date => typeof(long?),
					BaseType.String => typeof(string),
					_ => throw new ArgumentException($"Unsupported column base type =>  {nameof(baseType)}")
				};
			}
		}

		public string DatabaseType
		{
			get
			{
				return baseType switch
				{
					BaseType.Boolean => Integer,
					BaseType.Long => Integer,
					BaseType.Decimal => Numeric,
					BaseType.Int => Integer,
					BaseType.Date => Integer,
					BaseType.String => Text,
					_ => throw new ArgumentException($"Unsupported column base type =>  {nameof(baseType)}")
				};
			}
		}
	}
}
