namespace DataLens.Core.Licensing;

/// <summary>Where the platform differences are: secrets, machine identity, the network API.</summary>
public interface IMachineInfo
{
    /// <summary>
    /// Seals are derived from MachineId, so it must stay stable across runs or the stored licence
    /// and trial stop validating.
    /// </summary>
    string MachineId { get; }
    string MachineName { get; }
}

/// <summary>Remote call to the license server. Implementations return status+body and throw on transport errors.</summary>
public interface ILicenseApi
{
    /// <summary>
    /// Non-2xx statuses are returned as values. Only thrown exceptions are treated as an
    /// unreachable server.
    /// </summary>
    System.Threading.Tasks.Task<(int Status, System.Text.Json.Nodes.JsonObject? Body)> PostAsync(string path, System.Collections.Generic.Dictionary<string, string> form, System.Threading.CancellationToken ct = default);
}
