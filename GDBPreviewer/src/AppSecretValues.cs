namespace GdbSchemaParser;

/// <summary>
/// The basemap credentials kept out of settings.json, in the encrypted settings.secrets.dat.
/// </summary>
internal sealed record AppSecretValues(string BasemapCustomApiKey, string BasemapHeaderValue);
