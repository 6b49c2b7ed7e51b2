using Dapper;
using LanguageExt;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.Interfaces.DAL;

namespace TelvoLia.SDK.DAL.Repositories;

/// <summary>
///     Provides functionality for managing and interacting with data model rows in a database.
///     This repository handles dynamic querying, insertion, updating, and deletion
///     of data model row objects based on their metadata and column configurations.
/// </summary>
public class DataModelRowsRepository : EntityRepositoryBase, IEntityRepository<DataModelRow>
{
    private readonly DTO.Entities.DataModels.DataModel _dataModel;

    //In order to consume less memory, we are storing related column metadata (id & systemType) to define anonymous types only once
    //and identifying corresponding anonymous type via _dataModelSignature. The purpose of the anonymous type is to utilize
    //dapper query and get row list easily. Created class will have persisted dynamic columns (c_#{ColumnName}_#{ColumnId} i.e c_Price_45)
    //and also system defined column (e.g Id).
    private readonly ConcurrentDictionary<string, (long columnId, Type columnType)> _columnNameToMetadata;

    //The main purpose of columnMapping is to return data model row with vaid data model columns (SDK.DTO.Entities.DataModels.IDataModelValue).
    //dapper query's output will be an objects with anonymous type, in order to preapre result we need to know coluns related data model info.
    //To know the propert data model validator for the column value.
    private readonly Map<string, long> _columnMapping;
    private readonly string _dataModelSignature;
    
    //An anonymous type created via Reflection.Emit in order to use the type of dapper
    private readonly Type _anonymousRowType;
    
    //We need this informaiton in order to assigning data model fields to anonymous type instance
    private readonly ConcurrentDictionary<string, PropertyInfo> _anonymousRowTypeProperties;

    public DataModelRowsRepository(IDbConnection? connection,
        DTO.Entities.DataModels.DataModel? dataModel,
        IEnumerable<DataModelColumn>? dataModelColumns,
        object? lockObject)
        : base(connection, lockObject)
    {
        _dataModel = dataModel;
        _columnNameToMetadata = InitializeColumnMappings(dataModelColumns);
        // _columnMapping uses the same name function as the emitted properties.
        // CreateDataModelValueByValueType can then resolve a property name back to its column id.
        _columnMapping = new Map<string, long>(dataModelColumns.Map(column => (column.ColumnId.GetColumnNameById(), column.ColumnId)));
        _dataModelSignature = dataModel.Signature;
        TableName = dataModel.GetDatabaseTableName();
        // _dataModelSignature must be assigned before this call, because CreateAnonymousRowType
        // builds the assembly, module and type names from it.
        _anonymousRowType = CreateAnonymousRowType(dataModelColumns);
        _anonymousRowTypeProperties = InitializeAnonymousTypeFieldInfos(_anonymousRowType);
    }

    /// <summary>
    /// Asynchronously retrieves a data model row by its unique identifier.
    /// </summary>
    /// <param name="id">The unique identifier of the data model row to retrieve.</param>
    /// <param name="cancellationToken">An optional cancellation token for the operation.</param>
    /// <returns>A task representing the asynchronous operation, containing the retrieved DataModelRow object or null if not found.</returns>
    public Task<DataModelRow?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        // Dapper maps result columns to properties of the emitted type by name. A stored column
        // with no matching property is not carried over.
        lock (_lockObject)
        {
            var rows = Connection.Query(_anonymousRowType, $"select * from {TableName} where Id = @Id", new { Id = id });
            // A missing row gives FirstOrDefault null, which ConvertToDataModelRow turns into a null
            // result. The id passed in, not the stored one, becomes the row's Id.
            return Task.FromResult(ConvertToDataModelRow(rows.FirstOrDefault(), id));
        }
    }

    /// <summary>
    /// Retrieves all data model rows from the underlying data source asynchronously.
    /// </summary>
    /// <param name="cancellationToken">The optional token to monitor for cancellation requests.</param>
    /// <returns>A task representing the asynchronous operation, containing an enumerable collection of data model rows.</returns>
    public Task<IEnumerable<DataModelRow>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            return Task.FromResult(ConvertToDataModelRows(Connection.Query(_anonymousRowType, $"select * from {TableName}")));
        }
    }

    /// <summary>
    /// Asynchronously retrieves a collection of data model rows filtered by the given predicate.
    /// </summary>
    /// <param name="predicate">A predicate used to filter the data model rows.</param>
    /// <param name="cancellationToken">Optional cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task representing the asynchronous operation, containing a collection of filtered data model rows.</returns>
    public async Task<IEnumerable<DataModelRow>> GetManyAsync(Predicate<DataModelRow> predicate, CancellationToken cancellationToken = default)
    {
        var items = await GetAllAsync(cancellationToken);
        // The filter is deferred. The predicate and the cancellation check run only when the
        // result is enumerated, and then they run in parallel. Without AsOrdered, result order can
        // differ from the order of GetAllAsync, and the predicate must tolerate concurrent calls.
        return items.AsParallel().Where(item =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return predicate(item);
        }).AsEnumerable();
    }

    /// <summary>
    /// Retrieves data from the database asynchronously based on the provided plain SQL query.
    /// </summary>
    /// <param name="plainSqlQuery">The plain SQL query string used to retrieve the data.</param>
    /// <param name="cancellationToken">An optional cancellation token.</param>
    /// <returns>A Task that represents the asynchronous operation, containing an IDataReader with the retrieved data.</returns>
    public Task<IDataReader> GetManyAsync(string plainSqlQuery, CancellationToken cancellationToken = default)
    {
        // The lock covers only creating and starting the reader. The open reader is handed to the
        // caller, who must dispose it.
        lock (_lockObject)
        {
            var command = Connection.CreateCommand();
            command.CommandType = CommandType.Text;
            // SubstituteQueryTablename lets callers write a placeholder such as %%table%% instead
            // of the concrete table name, as Count does.
            command.CommandText = SubstituteQueryTablename(plainSqlQuery);
            return Task.FromResult(command.ExecuteReader());
        }
    }

    /// <summary>
    /// Asynchronously inserts a new data model row into the database.
    /// </summary>
    /// <param name="item">The data model row to be inserted into the database. Must not be null.</param>
    /// <param name="cancellationToken">An optional cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task representing the asynchronous operation, containing the number of inserted rows.</returns>
    public Task<long> InsertAsync(DataModelRow item, CancellationToken cancellationToken) =>
        InsertManyAsync([item], cancellationToken);

    /// <summary>
    /// Asynchronously inserts multiple data model rows into the database.
    /// </summary>
    /// <param name="items">The collection of data model rows to be inserted.</param>
    /// <param name="cancellationToken">An optional cancellation token to observe while awaiting the task completion.</param>
    /// <returns>A task representing the asynchronous operation, containing the number of inserted rows.</returns>
    public Task<long> InsertManyAsync(IEnumerable<DataModelRow> items, CancellationToken cancellationToken = default)
    {
        // Keys are sorted, then "Id" is appended last. Both lists are built from the same
        // sequence, so each column lines up with its parameter. Each "@name" binds by name to the
        // matching emitted property. Example: keys c_B and c_A give "c_A,c_B,Id" and
        // "@c_A,@c_B,@Id".
        var columnNames = _columnNameToMetadata.Keys.OrderBy(name => name).ToList();
        columnNames.Add("Id");
        var keyNames = string.Join(",", columnNames);
        var insertionColumnNames = string.Join(",", columnNames.Select(columnName => "@" + columnName));
        // This is lazy. Conversion runs while Dapper enumerates inside the lock and transaction,
        // so a conversion exception happens before Commit.
        var rows = items.Select(item => ConvertDataModelToAnonymousTypeInstance(item.Fields, item.Id));

        long id = 0;
        lock (_lockObject)
        {
            // The transaction is begun before the cancellation check, so the check is followed by
            // an explicit rollback before throwing.
            using var transaction = Connection.BeginTransaction();
            if (cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }

            // When Dapper gets an enumerable as the parameter, it runs the statement once per
            // element and returns the summed affected-row count. So id holds the number of
            // inserted rows, not a row id. Zero items give 0.
            id = Connection.Execute($"insert into {TableName} ({keyNames}) values ({insertionColumnNames})", rows, transaction);
            transaction.Commit();
        }

        return Task.FromResult(id);
    }

    /// <summary>
    /// Asynchronously updates a data model row in the database based on the specified data record.
    /// </summary>
    /// <param name="item">The data model row to be updated.</param>
    /// <param name="cancellationToken">An optional cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task representing the asynchronous operation, containing a boolean value indicating whether the update was successful.</returns>
    public Task<bool> UpdateAsync(DataModelRow item, CancellationToken cancellationToken = default)
    {
        var columns = _columnNameToMetadata.Keys.Select(column => $"{column} = @{column}").ToArray();
        int affectedRowsCount;
        lock (_lockObject)
        {
            using var transaction = Connection.BeginTransaction();
            // This runs under the lock in its own transaction. The parameter object also carries Id, but
            // the WHERE clause takes item.Id directly.
            affectedRowsCount = Connection.Execute($"update {TableName} set {string.Join(",", columns)} where Id = {item.Id}",
                ConvertDataModelToAnonymousTypeInstance(item.Fields, item.Id), transaction);
            transaction.Commit();
        }
        return Task.FromResult(affectedRowsCount > 0);
    }

    /// <summary>
    /// Updates multiple data model rows in the database asynchronously.
    /// </summary>
    /// <param name="items">A collection of data model rows to be updated.</param>
    /// <param name="cancellationToken">An optional cancellation token to observe while awaiting the task to complete.</param>
    /// <returns>A task representing the asynchronous operation, containing an integer value indicating the number of rows updated.</returns>
    public Task<int> UpdateManyAsync(IEnumerable<DataModelRow> items, CancellationToken cancellationToken = default)
    {
        var columns = _columnNameToMetadata.Keys.Select(column => $"{column} = @{column}").ToArray();
        int affectedRows = 0;
        lock (_lockObject)
        {
            using var transaction = Connection.BeginTransaction();
            // All updates share one transaction. Cancelling partway rolls back the rows already
            // updated in this call.
            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    transaction.Rollback();
                    cancellationToken.ThrowIfCancellationRequested();
                }
                // affectedRows adds up per-row results. An Id with no stored row contributes 0.
                affectedRows += Connection.Execute($"update {TableName} set {string.Join(",", columns)} where Id = {item.Id}", 
                    ConvertDataModelToAnonymousTypeInstance(item.Fields, item.Id), transaction);
            }
            transaction.Commit();
        }

        return Task.FromResult(affectedRows);
    }

    /// <summary>
    /// Deletes a data model row asynchronously based on its unique identifier.
    /// </summary>
    /// <param name="id">The unique identifier of the data model row to be deleted.</param>
    /// <param name="cancellationToken">An optional token to observe and cancel the operation if requested.</param>
    /// <returns>A task representing the asynchronous operation, containing a boolean indicating whether the deletion was successful.</returns>
    public Task<bool> DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            return Task.FromResult(Connection.Execute($"delete from {TableName} where Id = @id", new { Id = id }) > 0);
        }
    }

    /// <summary>
    /// Deletes a data model row asynchronously based on its unique identifier.
    /// </summary>
    /// <param name="item">The data model row to be deleted.</param>
    /// <param name="cancellationToken">An optional token to observe and cancel the operation if requested.</param>
    /// <returns>A task representing the asynchronous operation, containing a boolean indicating whether the deletion was successful.</returns>
    public Task<bool> DeleteAsync(DataModelRow item, CancellationToken cancellationToken = default) =>
        DeleteAsync(item.Id, cancellationToken);


    /// <summary>
    /// Deletes multiple rows from the repository based on the specified collection.
    /// </summary>
    /// <param name="items">The collection of items to be deleted.</param>
    /// <param name="cancellationToken">An optional CancellationToken to observe while waiting for the task to complete.</param>
    /// <returns>A Task representing the asynchronous operation. The value of the TResult indicates the number of deleted items.</returns>
    public Task<int> DeleteManyAsync(IEnumerable<DataModelRow> items, CancellationToken cancellationToken = default)
    {
        // Dapper executes the delete once per element, binding each element's Id property.
        var rowsToDelete = items.Select(item => new { item.Id });
        lock (_lockObject)
        {
            return Task.FromResult(Connection.Execute($"delete from {TableName} where Id = @id", rowsToDelete));
        }
    }

    /// <summary>
    /// Deletes multiple data model rows from the repository based on a provided filter condition.
    /// </summary>
    /// <param name="predicate">A filtering condition used to select the rows to be deleted.</param>
    /// <param name="cancellationToken">An optional cancellation token for the asynchronous operation.</param>
    /// <returns>The number of rows successfully deleted.</returns>
    public async Task<int> DeleteManyAsync(Predicate<DataModelRow> predicate, CancellationToken cancellationToken = default)
    {
        // ToArray forces the deferred filter once. The same array is then deleted and counted, so
        // the return value is the number of matched rows, not the driver's affected-row count.
        var items = (await GetManyAsync(item => predicate(item), cancellationToken)).ToArray();
        await DeleteManyAsync(items, cancellationToken);
        return items.Length;
    }

    /// <summary>
    /// Deletes all data model rows associated with this repository.
    /// </summary>
    /// <param name="cancellationToken">An optional cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task representing the asynchronous operation, containing a boolean value indicating success.</returns>
    public Task<bool> DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = Connection.BeginTransaction();
            // The delete runs before the cancellation check. A cancellation seen here rolls the
            // delete back instead of committing it.
            Connection.Execute($"delete from {TableName}", transaction: transaction);
            if (cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }

            transaction.Commit();
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Counts the number of records asynchronously
    /// </summary>
    /// <param name="cancellationToken">An optional cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task representing the asynchronous operation, containing the number of records.</returns>
    public Task<long> Count(CancellationToken cancellationToken)
    {
        lock (_lockObject)
        {
            return Task.FromResult(Connection.ExecuteScalar<long>(SubstituteQueryTablename("select count(*) from %%table%%")));
        }
    }

    /// <summary>
    /// Converts a collection of dynamic rows into a collection of DataModelRow objects.
    /// </summary>
    /// <param name="rows">The rows to convert.</param>
    /// <returns>An IEnumerable representing the converted DataModelRow objects.</returns>
    /// <exception cref="ArgumentNullException">Thrown when the specified rows parameter is null.</exception>
    private IEnumerable<DataModelRow> ConvertToDataModelRows(IEnumerable<dynamic> rows)
    {
        if (rows == null)
            throw new ArgumentNullException(nameof(rows));
        // row.Id is bound at runtime against the emitted "Id" property of type long.
        return rows.Select<dynamic, DataModelRow>(row => ConvertToDataModelRow(row, row.Id)).AsEnumerable();
    }

    /// <summary>
    /// Converts a dynamic row object into a DataModelRow instance with a specified row ID.
    /// </summary>
    /// <param name="row">The source row object containing the data.</param>
    /// <param name="rowId">The unique identifier for the row.</param>
    /// <returns>A DataModelRow instance containing the filtered and converted data from the source row.</returns>
    private DataModelRow? ConvertToDataModelRow(dynamic row, long rowId)
    {
        // A null row yields null rather than an empty DataModelRow.
        if (row == null) return null;
        
        #pragma warning disable CS8602
        #pragma warning disable CS8601
        // Fields come out in the dictionary's key enumeration order, not the order of the model's
        // columns. Callers should match fields by ColumnId, not by position.
        var columns = _columnNameToMetadata.Keys.ToArray();
        var dataModelFields = new IDataModelValue[columns.Length];
        for (var i = 0; i < columns.Length; i++)
        {
            dataModelFields[i] = DataModelRelatedExtensions.CreateDataModelValueByValueType(
                columns[i], GetFieldValueByName(row, columns[i]), _columnMapping);
        }

        return new DataModelRow { Id = rowId, Fields = dataModelFields };
    }

    private object ConvertDataModelToAnonymousTypeInstance(IDataModelValue[] fields, long rowId)
    {
        if (fields == null) throw new ArgumentNullException(nameof(fields));
        var instance = Activator.CreateInstance(_anonymousRowType);
        // Id is set from rowId, not from the fields. Columns with no matching field keep the
        // property type's default. A field whose column name is not a property of the emitted type
        // throws KeyNotFoundException.
        _anonymousRowTypeProperties["Id"].SetValue(instance, rowId);
        foreach (var field in fields)
        {
            _anonymousRowTypeProperties[field.ColumnId.GetColumnNameById()].SetValue(instance, field.GetValue());
        }

        return instance;
    }

    /// <summary>
    /// Retrieves the value of a specified property from a given object instance.
    /// </summary>
    /// <param name="row">The object instance from which to retrieve the property value.</param>
    /// <param name="propertyName">The name of the property whose value is to be retrieved.</param>
    /// <returns>The value of the specified property from the provided object instance.</returns>
    /// <exception cref="ArgumentNullException">Thrown when the specified property name is null.</exception>
    /// <exception cref="ArgumentException">Thrown when the specified property name is an empty string.</exception>
    private object GetFieldValueByName(object row, string propertyName)
    {
        if (propertyName == null) throw new ArgumentNullException(nameof(propertyName));
        if (propertyName == string.Empty) throw new ArgumentException($"{nameof(propertyName)} can't be empty");
        // A name that is not an emitted property throws KeyNotFoundException.
        return _anonymousRowTypeProperties[propertyName].GetValue(row);
    }


    /// <summary>
    /// Initializes column mappings from a collection of DataModelColumn objects.
    /// </summary>
    /// <param name="dataModelColumns">
    /// The collection of DataModelColumn objects to process.
    /// </param>
    /// <returns>
    /// A ConcurrentDictionary mapping column names to a tuple containing
    /// the column ID and the system type.
    /// </returns>
    private static ConcurrentDictionary<string, (long columnId, Type columnType)> InitializeColumnMappings(IEnumerable<DataModelColumn> dataModelColumns)
    {
        var columnMappings = new ConcurrentDictionary<string, (long, Type)>();
        foreach (var column in dataModelColumns)
        {
            var columnMetadata = (column.ColumnId, column.BaseType.SystemType);
            // Keys are the generated column names. A repeated ColumnId overwrites the earlier
            // entry, so the last column wins.
            columnMappings[column.ColumnId.GetColumnNameById()] = columnMetadata;
        }

        return columnMappings;
    }

    /// <summary>
    /// Creates an anonymous type based on the provided collection of data model columns
    /// and their corresponding system types.
    /// </summary>
    /// <param name="dataModelColumns">A collection of unpatched data model columns used to define properties of the anonymous type.</param>
    /// <returns>A dynamically created type with properties corresponding to the input columns.</returns>
    private Type CreateAnonymousRowType(IEnumerable<DataModelColumn> dataModelColumns)
    {
        // Every repository instance defines a new run-only dynamic assembly named after the
        // signature. Instances for the same model do not share a type.
        var assemblyName = new AssemblyName($"EvneRoAssembly_{_dataModelSignature}");
        var assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
        var moduleBuilder = assemblyBuilder.DefineDynamicModule($"EvneRoModule_{_dataModelSignature}");
        var typeBuilder = moduleBuilder.DefineType($"TelvoLia.SDK.DAL.Entities.DataModels.Row_{_dataModelSignature}", TypeAttributes.Public);
        // Activator.CreateInstance and Dapper both need a public parameterless constructor.
        typeBuilder.DefineDefaultConstructor(MethodAttributes.Public);

        // "Id" is defined first and always as long, because every table row is read and written
        // with an Id column besides the model's columns.
        CreateProperty(typeBuilder, "Id", typeof(long));
        foreach (var column in dataModelColumns)
        {
            var columnName = column.ColumnId.GetColumnNameById();
            // Each property's type is the column's SystemType. Dapper has to convert stored values
            // to it, and field.GetValue() must return a value assignable to it, or SetValue
            // throws.
            CreateProperty(typeBuilder, columnName, column.BaseType.SystemType);
        }

        // CreateTypeInfo seals the type. All properties must be defined before this call, and none
        // can be added afterwards.
        return typeBuilder.CreateTypeInfo();
    }

    /// <summary>
    /// Creates a property and its corresponding backing field in the provided TypeBuilder.
    /// </summary>
    /// <param name="typeBuilder">The TypeBuilder instance where the property and backing field will be defined.</param>
    /// <param name="name">The name of the property and backing field to be created.</param>
    /// <param name="type">The type of the property to be created.</param>
    private void CreateProperty(TypeBuilder typeBuilder, string name, Type type)
    {
        const MethodAttributes readWriteMethodAttributes = MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig | MethodAttributes.SpecialName;
        // Each property gets a private backing field named "_" plus the property name. The getter
        // and setter below read and write it.
        var fieldBuilder = typeBuilder.DefineField($"_{name}", type, FieldAttributes.Private);
        var propertyBuilder = typeBuilder.DefineProperty(name, PropertyAttributes.HasDefault, type, null);

        var getMethod = typeBuilder.DefineMethod($"get_{name}", readWriteMethodAttributes, type, Type.EmptyTypes);
        var getIl = getMethod.GetILGenerator();
        // The getter loads "this" and returns the backing field's value.
        getIl.Emit(OpCodes.Ldarg_0);
        getIl.Emit(OpCodes.Ldfld, fieldBuilder);
        getIl.Emit(OpCodes.Ret);

        var setAccessor = typeBuilder.DefineMethod($"set_{name}", readWriteMethodAttributes, null,
            [type]);
        var setter = setAccessor.GetILGenerator();
        // The setter loads "this" and the incoming value, then stores the value into the backing
        // field.
        setter.Emit(OpCodes.Ldarg_0);
        setter.Emit(OpCodes.Ldarg_1);
        setter.Emit(OpCodes.Stfld, fieldBuilder);
        setter.Emit(OpCodes.Ret);

        // Accessors must be attached to the property so reflection and Dapper see a readable,
        // writable property, not just two methods.
        propertyBuilder.SetGetMethod(getMethod);
        propertyBuilder.SetSetMethod(setAccessor);
    }

    /// <summary>
    /// Initializes and returns a concurrent dictionary representing the field information
    /// of an infered anonymous type. This function reflects on the provided type to
    /// retrieve all its properties and stores them for quick access.
    /// </summary>
    /// <param name="type">The type for which the field information is to be extracted.</param>
    private static ConcurrentDictionary<string, PropertyInfo> InitializeAnonymousTypeFieldInfos(Type type)
    {
        if (type == null) throw new ArgumentNullException(nameof(type));
        var anonymousTypeFieldInfos = new ConcurrentDictionary<string, PropertyInfo>();
        // GetProperties returns the emitted properties, "Id" included. This dictionary is the only
        // lookup used to read and write row values.
        foreach (var columnProperty in type.GetProperties())
        {
            anonymousTypeFieldInfos[columnProperty.Name]= columnProperty;
        }

        return anonymousTypeFieldInfos;
    }

    public Task<long> InsertAsync(DataModelRow item, IDbTransaction transaction, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException("InsertAsync is not support in DataModelRowsRepository");
    }

    public Task<bool> UpdateAsync(DataModelRow item,IDbTransaction transaction, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException("UpdateAsync is not support in DataModelRowsRepository");
    }

    public Task<IEnumerable<DataModelRow>> GetManyAsyncTyped(string plainSqlQuery, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }
}
