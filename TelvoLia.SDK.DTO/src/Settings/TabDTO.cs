/*
 * Record holding a single tab's name; TabsDTO uses it for each of its tabs.
 */
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Settings;

public record TabDTO(
    string Name
);
