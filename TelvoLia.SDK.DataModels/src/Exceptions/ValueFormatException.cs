namespace TelvoLia.SDK.DataModels.Exceptions;

/// <summary>
/// Exception that can be thrown when parsing 'valuesFormat' property of DataModel entity
/// </summary>
/// <param name="message">Exception message</param>
[Serializable]
public class ValueFormatException(string message) : Exception(message);
