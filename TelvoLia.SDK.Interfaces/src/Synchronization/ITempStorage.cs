using TelvoLia.SDK.DTO.DataModels;

namespace TelvoLia.SDK.Interfaces.Synchronization
{
    /// <summary>
    /// Temporary storage for model values. 
    /// </summary>
    public interface ITempStorage
    {
        /// <summary>
        /// Takes rows as a string; GetAll returns them parsed.
        /// </summary>
        Task Put(string value);

        Task<DataModelRowDTO[]> GetAll();
    }
}
