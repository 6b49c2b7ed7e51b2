namespace TelvoLia.SDK.DTO;

public enum DTOCategory { Command, Regular, Other }

public enum GeneratorMode { Feature }

/// <summary>
/// Metadata only: says what kind of DTO a type is.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DTOTypeAttribute(DTOCategory category, GeneratorMode mode = GeneratorMode.Feature) : Attribute
{
    public DTOCategory Category { get; } = category;
    public GeneratorMode Mode { get; } = mode;
}

/// <summary>
/// Marks a DTO property the portal may leave out.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
public class OptionalAttribute : Attribute;
