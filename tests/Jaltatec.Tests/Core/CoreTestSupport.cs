using System.Net;
using System.Net.Sockets;
using System.Text;
using Jaltatec.Core.Models;
using Jaltatec.Core.Settings;
using Jaltatec.Core.Interfaces;
using Xunit;

namespace Jaltatec.Tests.Core;

/// <summary>
/// Core keeps process-wide state (the widget catalog's packages), so these tests never run beside
/// another test.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class CoreCollection
{
    public const string Name = "Core";
}

/// <summary>An HTTP server on 127.0.0.1 that answers from the test and records each request.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<string, string, (int Status, string Body)> _answer;

    public LocalServer(Func<string, string, (int Status, string Body)> answer)
    {
        _answer = answer;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseAddress { get; }

    /// <summary>Path and query, then body, of each request in arrival order.</summary>
    public List<(string Target, string Body)> Requests { get; } = [];

    /// <summary>
    /// A client whose requests go to this server whatever host they name, keeping path and query;
    /// for services whose base address is fixed in code.
    /// </summary>
    public HttpClient RedirectingClient() => new(new ToLocal(BaseAddress));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            var target = context.Request.Url!.PathAndQuery;
            lock (Requests) Requests.Add((target, body));
            var (status, answer) = _answer(target, body);
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    private sealed class ToLocal(Uri target) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new Uri(target, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }
}

/// <summary>The settings file as the view model sees it; Fail makes the next saves throw.</summary>
internal sealed class RecordingSettingsService : ISettingsService
{
    public List<JaltatecSettings> Saved { get; } = [];
    public bool Fail { get; set; }

    public void Save(JaltatecSettings settings)
    {
        if (Fail) throw new IOException("disk full");
        Saved.Add(settings);
    }
}

/// <summary>A save timer the test fires by hand.</summary>
internal sealed class ManualSaveTimer : ISettingsSaveTimer
{
    public Action? Pending { get; private set; }
    public void Restart(TimeSpan delay, Action callback) => Pending = callback;
    public void Stop() => Pending = null;
    public void Fire() => Pending?.Invoke();
}
