namespace TelvoLia.SDK.DataModels.Exceptions;

/// <summary>
/// Exception that can be thrown when parsing a filter node in DataModel
/// </summary>
/// <param name="message">Exception message</param>
[Serializable]
public class FilterFormatException(string message) : Exception(message);
