using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DataLens.Core.Licensing;

namespace DataLens.Platform.Licensing;

/// <summary>
/// Licence API transport over the Dodo Payments licence endpoints. POSTs
/// form fields as JSON and returns the status code plus parsed body; a body
/// that is not a JSON object comes back empty. The endpoint base is the live URL.
/// </summary>
public sealed class HttpLicenseApi : ILicenseApi
{
    // Shared + pooled with an explicit timeout.
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    })
    { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<(int Status, JsonObject Body)> PostAsync(
        string path, Dictionary<string, string> fields, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post,
            "https://live.dodopayments.com/licenses/" + path)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(fields), Encoding.UTF8, "application/json"),
        };
        req.Headers.Accept.ParseAdd("application/json");
        // Non-success status codes do not throw here; timeouts and transport failures still
        // propagate to the caller.
        using var resp = await Http.SendAsync(req, ct);
        var content = await resp.Content.ReadAsStringAsync(ct);
        var body = new JsonObject();
        try
        {
            // An empty body would make Parse throw, so it is skipped; a JSON array, scalar or
            // literal null also leaves the body empty.
            if (content.Length > 0 &&
                JsonNode.Parse(content) is JsonObject obj)
                body = obj;
        }
        catch (JsonException)
        {
            // Non-JSON error page — leave the empty body.
        }
        // The status is returned for every code, so callers must check it themselves.
        return ((int)resp.StatusCode, body);
    }
}
