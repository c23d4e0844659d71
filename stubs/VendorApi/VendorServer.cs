// Stand-in for the vendor's server (not the real service). Each area's endpoints live in their own
// partial file (VendorServer.<Area>.cs) and register themselves in their Map method. Answers are
// unsigned: nothing here holds the vendor's signing key.
using System.Net;
using System.Text;
using System.Text.Json;

namespace VendorApi;

/// <summary>One request as a handler sees it: the JSON body, the bearer token and the query.</summary>
public sealed record StubRequest(string Method, string Path, JsonElement Body, string? BearerToken,
    IReadOnlyDictionary<string, string> Query, byte[] RawBody)
{
    /// <summary>A string field of the JSON body, or null.</summary>
    public string? Str(string name) =>
        Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public int? Int(string name) =>
        Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    public bool? Bool(string name) =>
        Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : null;

    public JsonElement? Element(string name) =>
        Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(name, out var v) ? v : null;

    public string? Nonce => Str("nonce");
}

/// <summary>An answer: a status code and its bytes.</summary>
public sealed record StubResponse(int Status, byte[] Body, string ContentType)
{
    public static StubResponse Json(object value, int status = 200) =>
        new(status, JsonSerializer.SerializeToUtf8Bytes(value), "application/json");

    public static StubResponse Bytes(byte[] body) => new(200, body, "application/octet-stream");

    public static StubResponse NotFound() => Json(new Dictionary<string, object?> { ["success"] = false, ["error"] = "not_found" }, 404);
}

/// <summary>
/// A small HTTP server on 127.0.0.1. Paths are matched below the /manager/api prefix, so
/// CYVANOR_API_URL is set to BaseUrl.
/// </summary>
public sealed partial class VendorServer : IDisposable
{
    private const string ApiPrefix = "/manager/api";
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Func<StubRequest, StubResponse>> _routes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The URL to put in CYVANOR_API_URL.</summary>
    public string BaseUrl { get; }

    /// <summary>The app version this server offers as the newest.</summary>
    public string Version { get; }

    public VendorServer(int port, string version = "1.0.0")
    {
        Version = version;
        BaseUrl = $"http://127.0.0.1:{port}{ApiPrefix}";
        MapAuth();
        MapLicense();
        MapBilling();
        MapSync();
        MapUpdates();
        MapCommunity();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    partial void MapAuth();
    partial void MapLicense();
    partial void MapBilling();
    partial void MapSync();
    partial void MapUpdates();
    partial void MapCommunity();

    /// <summary>Registers a handler for a path below /manager/api, such as "/auth/login.php".</summary>
    private void Map(string path, Func<StubRequest, StubResponse> handler) => _routes[path] = handler;

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        StubResponse response;
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            if (path.StartsWith(ApiPrefix, StringComparison.OrdinalIgnoreCase)) path = path[ApiPrefix.Length..];
            using var buffer = new MemoryStream();
            context.Request.InputStream.CopyTo(buffer);
            var raw = buffer.ToArray();
            var body = ParseBody(raw);
            var auth = context.Request.Headers["Authorization"];
            var token = auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : null;
            var query = context.Request.QueryString.AllKeys.Where(k => k != null)
                .ToDictionary(k => k!, k => context.Request.QueryString[k] ?? "");
            response = _routes.TryGetValue(path, out var handler)
                ? handler(new StubRequest(context.Request.HttpMethod, path, body, token, query, raw))
                : StubResponse.NotFound();
        }
        catch (Exception ex)
        {
            response = StubResponse.Json(new Dictionary<string, object?> { ["success"] = false, ["error"] = ex.Message }, 500);
        }

        try
        {
            context.Response.StatusCode = response.Status;
            context.Response.ContentType = response.ContentType;
            context.Response.ContentLength64 = response.Body.Length;
            context.Response.OutputStream.Write(response.Body);
            context.Response.Close();
        }
        catch (Exception)
        {
            // The client went away.
        }
    }

    private static JsonElement ParseBody(byte[] raw)
    {
        if (raw.Length == 0) return default;
        try { return JsonDocument.Parse(raw).RootElement.Clone(); }
        catch (JsonException) { return default; }
    }

    /// <summary>Builds a JSON object answer with the request's nonce echoed.</summary>
    private static StubResponse Answer(StubRequest request, Dictionary<string, object?> fields, int status = 200)
    {
        fields["nonce"] = request.Nonce;
        return StubResponse.Json(fields, status);
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); }
        catch (ObjectDisposedException) { }
    }
}
