/*
 * Declares distinct record types, each wrapping a single string, long, bool or connection, so that
 * storage paths, a database file name, identifiers, a server, a token, a contact id and a
 * protection flag are not interchangeable as parameters.
 */
using LanguageExt;
using System;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.DTO;

// Define Value Object wrappers
public record StorageRoot(string path) : Val<string>(path);
public record UserStorageRoot(string path) : Val<string>(path);
public record BrandingDatabaseName(string filename) : Val<string>(filename);
public record FormsStorageRoot(string path) : Val<string>(path);
public record DMStorageRoot(string path) : Val<string>(path);
public record LogStorageRoot(string Value) : Val<string>(Value);
public record DeviceIdentifier(string deviceId) : Val<string>(deviceId);
public record Server(string Value) : Val<string>(Value);
public record AccessToken(string Value) : Val<string>(Value);
public record ContactId(long Value) : Val<long>(Value);
public record ProtectData(bool Value) : Val<bool>(Value);

/// <summary>
/// Unlike the other wrappers, this one derives from DisposableVal and holds a live IDbConnection
/// rather than plain data.
/// </summary>
public record AccountDbConnection(System.Data.IDbConnection value) : DisposableVal<System.Data.IDbConnection>(value);
