using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.DTO.Settings;

///<summary>
///Data of a user of the app.
/// To select this user as the default one the Login must be assigned to user settings sys.UserName (as in UserNameCTO)
///  and user password as a setting sys.Password (as in UserPasswordCTO).
/// </summary>
[DTOType(DTOCategory.Regular, GeneratorMode.Feature)]
public record UserDTO(
    /// <summary>
    /// Identity of the Contact created for the user.
    /// </summary>
    [property: Optional]
    long? ContactId,
    /// <summary>
    /// Email of a user (optional)
    /// </summary>
    [property: Optional]
    string Email,
    /// <summary>
    /// User Id; use user id 0 to add a new user.
    /// </summary>
    [property: Optional]
    long? Id,
    /// <summary>
    /// User Language or Code of language: e.g. "en" for English, "ru" for Russian.
    /// </summary>
    [property: Optional]
    string Lang,
    /// <summary>
    /// Login of the user that is used to login to the Pro app.
    /// </summary>
    string Login
);
