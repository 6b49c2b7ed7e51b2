/*
 * Holds a data model row as an id plus an array of cells, each a generic struct that stores one
 * typed value and hands it back as object through IDataModelValue.
 */
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Entities.DataModels
{
    public class DataModelRow: IEntity
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public IDataModelValue[]? Fields { get; set; }
    }

    public struct DataModelValue<T> : IDataModelValue
    {
        public long ColumnId { get; set; }
        /// <summary>
        /// Value has only a setter; GetValue returns the stored value as object, which boxes it
        /// when T is a value type.
        /// </summary>
        public T Value { set => _value = value; }

        private T _value;
        public object GetValue() => _value!;
    }
}
