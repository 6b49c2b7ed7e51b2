/*
 * Login expiration holds two time-to-live records, offline and online, each giving inactivity and
 * session lengths as longs.
 */
namespace TelvoLia.SDK.DTO.Settings;

public record PortalUserLoginTimeToLiveDTOV2(
  long Inactivity,
  long Session
);

public record PortalUserLoginExpirationDTOV2(
  PortalUserLoginTimeToLiveDTOV2 Offline,
  PortalUserLoginTimeToLiveDTOV2 Online
);
