using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jaltatec.Core.Interfaces;

namespace Jaltatec.Tests;

/// <summary>A folder under the temp directory, deleted with the test.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jaltatec-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>The full path of <paramref name="relative"/>, its folder created; written when content is given.</summary>
    public string File(string relative, string? content = null)
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        if (content is not null)
        {
            System.IO.File.WriteAllText(full, content);
        }

        return full;
    }

    /// <summary>Writes a .zip whose entries are the given (path, text) pairs.</summary>
    public string Zip(string name, params (string Path, string Text)[] entries)
    {
        var zip = File(name);
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (path, text) in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(path).Open(), new UTF8Encoding(false));
            writer.Write(text);
        }

        return zip;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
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

internal sealed class NullLogger : ILogger
{
    public void Debug(string message) { }
    public void Information(string message) { }
    public void Warning(string message) { }
    public void Error(string message, Exception? exception = null, IReadOnlyDictionary<string, object?>? context = null) { }
    public void Critical(string message, Exception? exception = null, IReadOnlyDictionary<string, object?>? context = null) { }
}

internal static class Repo
{
    /// <summary>The checkout root: the folder above the test binaries holding Directory.Build.props.</summary>
    public static string Root()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (System.IO.File.Exists(System.IO.Path.Combine(dir.FullName, "Directory.Build.props"))) return dir.FullName;
        throw new DirectoryNotFoundException("Directory.Build.props not found above " + AppContext.BaseDirectory);
    }
}
