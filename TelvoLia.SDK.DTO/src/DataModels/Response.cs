/*
 * Abstract base record that every query response record in this namespace derives from.
 */
namespace TelvoLia.SDK.DTO.DataModels;

public abstract record Response;
