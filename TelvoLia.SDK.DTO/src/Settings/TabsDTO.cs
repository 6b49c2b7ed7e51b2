/*
 * Groups three TabDTO entries, one each for forms, tasks and dashboards.
 */
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Settings;

public record TabsDTO(
    TabDTO Forms,
    TabDTO Tasks,
    TabDTO Dashboards
);
