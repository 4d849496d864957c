using System.Text.Json.Nodes;

namespace DataLens.Core.Licensing;

/// <summary>
/// Client API layer definition for communicating with remote license services.
/// </summary>
public interface ILicenseApi
{
    /// <summary>Posts the fields to the given path and returns the status code and the parsed JSON body, if any.</summary>
    Task<(int Status, JsonObject? Body)> PostAsync(string path, IReadOnlyDictionary<string, string?> fields, CancellationToken ct = default);
}
