// Stand-in for the Dapper.Contrib package (not served here): the [Table], [Key] and [Computed]
// attributes and the CRUD extension methods the entities and the DAL call, on top of Dapper.
using System.Collections.Concurrent;
using System.Data;
using System.Reflection;
using Dapper;

namespace Dapper.Contrib.Extensions;

[AttributeUsage(AttributeTargets.Class)]
public class TableAttribute(string tableName) : Attribute
{
    public string Name { get; set; } = tableName;
}

[AttributeUsage(AttributeTargets.Property)]
public class KeyAttribute : Attribute;

[AttributeUsage(AttributeTargets.Property)]
public class ComputedAttribute : Attribute;

public static class SqlMapperExtensions
{
    private sealed record TypeMap(string Table, PropertyInfo Key, PropertyInfo[] Columns);

    private static readonly ConcurrentDictionary<Type, TypeMap> Maps = new();

    private static TypeMap MapOf(Type type) => Maps.GetOrAdd(type, static t =>
    {
        var table = t.GetCustomAttribute<TableAttribute>()?.Name ?? t.Name + "s";
        var properties = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .ToArray();
        var key = properties.FirstOrDefault(p => p.GetCustomAttribute<KeyAttribute>() != null)
                  ?? properties.FirstOrDefault(p => p.Name.Equals("Id", StringComparison.OrdinalIgnoreCase))
                  ?? throw new DataException($"{t.Name} has no [Key] property");
        var columns = properties
            .Where(p => p != key && p.GetCustomAttribute<ComputedAttribute>() == null)
            .ToArray();
        return new TypeMap(table, key, columns);
    });

    private static DynamicParameters ParametersOf(TypeMap map, object entity, bool withKey)
    {
        var parameters = new DynamicParameters();
        foreach (var column in map.Columns)
        {
            var value = column.GetValue(entity);
            var type = Nullable.GetUnderlyingType(column.PropertyType) ?? column.PropertyType;
            parameters.Add(column.Name, value != null && type.IsEnum ? Convert.ToInt64(value) : value);
        }
        if (withKey)
            parameters.Add(map.Key.Name, map.Key.GetValue(entity));
        return parameters;
    }

    public static T Get<T>(this IDbConnection connection, dynamic id, IDbTransaction transaction = null) where T : class
    {
        var map = MapOf(typeof(T));
        var parameters = new DynamicParameters();
        parameters.Add("id", (object)id);
        return connection.QueryFirstOrDefault<T>($"SELECT * FROM [{map.Table}] WHERE [{map.Key.Name}] = @id", parameters, transaction);
    }

    public static IEnumerable<T> GetAll<T>(this IDbConnection connection, IDbTransaction transaction = null) where T : class =>
        connection.Query<T>($"SELECT * FROM [{MapOf(typeof(T)).Table}]", transaction: transaction);

    public static long Insert<T>(this IDbConnection connection, T entityToInsert, IDbTransaction transaction = null) where T : class
    {
        var map = MapOf(typeof(T));
        var names = string.Join(", ", map.Columns.Select(c => $"[{c.Name}]"));
        var values = string.Join(", ", map.Columns.Select(c => "@" + c.Name));
        // This stub always asks SQLite for the new row id, whatever the connection, while
        // Dapper.Contrib picks the identity query by connection type; it also maps a list passed
        // here as one entity, where the package inserts each item and returns the count.
        var sql = $"INSERT INTO [{map.Table}] ({names}) VALUES ({values}); SELECT last_insert_rowid();";
        var id = connection.ExecuteScalar<long>(sql, ParametersOf(map, entityToInsert, false), transaction);
        map.Key.SetValue(entityToInsert, Convert.ChangeType(id, Nullable.GetUnderlyingType(map.Key.PropertyType) ?? map.Key.PropertyType));
        return id;
    }

    public static bool Update<T>(this IDbConnection connection, T entityToUpdate, IDbTransaction transaction = null) where T : class
    {
        var map = MapOf(typeof(T));
        var set = string.Join(", ", map.Columns.Select(c => $"[{c.Name}] = @{c.Name}"));
        var sql = $"UPDATE [{map.Table}] SET {set} WHERE [{map.Key.Name}] = @{map.Key.Name}";
        return connection.Execute(sql, ParametersOf(map, entityToUpdate, true), transaction) > 0;
    }

    public static bool Delete<T>(this IDbConnection connection, T entityToDelete, IDbTransaction transaction = null) where T : class
    {
        var map = MapOf(typeof(T));
        var parameters = new DynamicParameters();
        parameters.Add("id", map.Key.GetValue(entityToDelete));
        return connection.Execute($"DELETE FROM [{map.Table}] WHERE [{map.Key.Name}] = @id", parameters, transaction) > 0;
    }

    /// <summary>
    /// This stub, like DeleteAllAsync below, runs the delete synchronously and returns an already
    /// finished task, while the package issues the command asynchronously.
    /// </summary>
    public static Task<bool> DeleteAsync<T>(this IDbConnection connection, T entityToDelete, IDbTransaction transaction = null) where T : class =>
        Task.FromResult(connection.Delete(entityToDelete, transaction));

    public static bool DeleteAll<T>(this IDbConnection connection, IDbTransaction transaction = null) where T : class =>
        connection.Execute($"DELETE FROM [{MapOf(typeof(T)).Table}]", transaction: transaction) > 0;

    public static Task<bool> DeleteAllAsync<T>(this IDbConnection connection, IDbTransaction transaction = null) where T : class =>
        Task.FromResult(connection.DeleteAll<T>(transaction));
}
