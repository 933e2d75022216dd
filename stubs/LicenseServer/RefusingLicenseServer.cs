// STAND-IN for the Jaltatec licence API (the server behind LicenseConstants.DefaultApiBaseUrl).
// It is not the real service and holds no signing key: it answers the three routes LicenseService
// calls (POST v1/licenses/activate, /validate, /deactivate) and REFUSES every request, as a
// licence-server stand-in must. A well-formed request gets 404 {"error":"not_found"}, a body that
// is not the API's JSON gets 400 {"error":"invalid_format"}, any other route or method 404/405.
// Point the app at it with JALTATEC_API_URL=http://127.0.0.1:<port>.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Jaltatec.Stubs.LicenseServer;

public sealed class RefusingLicenseServer : IDisposable
{
    private static readonly string[] Routes = ["/v1/licenses/activate", "/v1/licenses/validate", "/v1/licenses/deactivate"];

    private readonly HttpListener _listener = new();
    private readonly Task _loop;
    private int _requests;

    /// <summary>Listens on http://127.0.0.1:<paramref name="port"/>/; 0 picks a free port.</summary>
    public RefusingLicenseServer(int port = 0)
    {
        Port = port == 0 ? FreePort() : port;
        BaseUrl = $"http://127.0.0.1:{Port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    public int Port { get; }

    /// <summary>The value for JALTATEC_API_URL.</summary>
    public string BaseUrl { get; }

    /// <summary>Requests answered so far.</summary>
    public int Requests => Volatile.Read(ref _requests);

    public void Dispose()
    {
        _listener.Close();
        try
        {
            _loop.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
            // The loop ends with the listener.
        }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            Interlocked.Increment(ref _requests);
            try
            {
                var (status, error, message) = Refuse(context.Request);
                var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error, message }));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            catch (Exception exception) when (exception is HttpListenerException or IOException or ObjectDisposedException)
            {
                // The client went away.
            }
        }
    }

    private static (int Status, string Error, string Message) Refuse(HttpListenerRequest request)
    {
        var path = request.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty;
        if (!Routes.Contains(path, StringComparer.Ordinal))
        {
            return (404, "not_found", "Unknown route.");
        }

        if (request.HttpMethod != "POST")
        {
            return (405, "method_not_allowed", "Use POST.");
        }

        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            using var document = JsonDocument.Parse(reader.ReadToEnd());
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("licenseKey", out var key)
                || key.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(key.GetString()))
            {
                return (400, "invalid_format", "licenseKey is required.");
            }
        }
        catch (JsonException)
        {
            return (400, "invalid_format", "The body is not JSON.");
        }

        // This stand-in knows no licence: every key is unknown.
        return (404, "not_found", "No such licence.");
    }

    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
