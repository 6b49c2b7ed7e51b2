/*
 * Buffers rows as a JSON array in a temporary file. The constructor writes the opening bracket,
 * Put appends each already serialized value followed by a comma, and GetAll writes the closing
 * bracket, closes the writer and deserializes the file into row DTOs.
 */
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public class FileTempStorage : ITempStorage
{
    private readonly string _tempFilename;
    private readonly StreamWriter _stream;

    public FileTempStorage()
    {
        _tempFilename = Path.GetTempFileName();
        _stream = new StreamWriter(_tempFilename);
        _stream.Write("[");
    }

    public async Task<DataModelRowDTO[]> GetAll()
    {
        await _stream.WriteAsync("]");
        await _stream.FlushAsync();
        // After the writer is closed, neither Put nor another GetAll can write to it.
        _stream.Close();
        using StreamReader file = File.OpenText(_tempFilename);
        JsonSerializer serializer = new();
        return (DataModelRowDTO[])serializer.Deserialize(file, typeof(DataModelRowDTO[]));
    }

    public Task Put(string value)
    {
        return _stream.WriteAsync(value + ",");
    }
}
