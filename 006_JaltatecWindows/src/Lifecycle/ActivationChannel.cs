using System.IO.Pipes;
using System.Text;

namespace Jaltatec.Windows.Lifecycle;

/// <summary>
/// Per-user named-pipe channel that lets a second launch hand its command-line arguments (for
/// example a <c>jaltatec:</c> URI) to the already-running instance instead of starting a
/// duplicate. Payloads are capped at 1 KiB and the wait for a connection is cancelled when the
/// channel is disposed.
/// </summary>
public sealed class ActivationChannel : IDisposable
{
    /// <summary>
    /// The user name in the pipe name gives each account its own channel, and CurrentUserOnly on
    /// both ends limits connections to that same account.
    /// </summary>
    private static readonly string PipeName = $"Jaltatec.Activation.{Environment.UserName}";

    private readonly CancellationTokenSource _cts = new();

    /// <summary>Starts accepting connections on a background thread.</summary>
    public void Start() => Task.Run(ListenAsync);

    private async Task ListenAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // A new server is created on every pass with at most one instance, so one client
                // is served at a time. Disposing it at the end of the pass closes that connection
                // before the next wait.
                await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                using (var reader = new StreamReader(server, Encoding.UTF8))
                {
                    var buffer = new char[1024];
                    // ReadBlockAsync keeps reading until 1024 chars arrive or the client closes
                    // its end. A message therefore arrives whole once the sender disposes, and
                    // anything past 1024 chars is dropped.
                    var read = await reader.ReadBlockAsync(buffer, _cts.Token).ConfigureAwait(false);
                    var message = new string(buffer, 0, read).Trim();
                    if (message.Length > 0) Received?.Invoke(message);
                }
            }
            catch (OperationCanceledException)
            {
                // Only cancellation from Dispose ends the loop.
                break;
            }
            catch (Exception)
            {
                // A broken client connection or transient pipe error must not kill the listener.
                await Task.Delay(250).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Sends a message to a running instance. Returns <c>false</c> when no instance is listening.
    /// </summary>
    public static bool TrySend(string message)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out,
                PipeOptions.CurrentUserOnly);
            // Waits up to 3000 ms for a listener; a timeout throws and yields false.
            client.Connect(3000);
            // Cut to 1000 chars so the payload fits within the listener's 1024-char read.
            var bytes = Encoding.UTF8.GetBytes(message.Length > 1000 ? message[..1000] : message);
            client.Write(bytes);
            client.Flush();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Raised (on the listener thread) when another launch sent a payload.</summary>
    public event Action<string>? Received;

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
