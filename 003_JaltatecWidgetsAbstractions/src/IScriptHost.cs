/*
 * Scripts run in two steps: a host starts a disposable instance from a ScriptLoad, then each
 * invocation gets a delegate taking a string and a JSON element that returns an object.
 */
using System.Text.Json;

namespace Jaltatec.Widgets.Abstractions;

public interface IScriptHost
{
    Task<IScriptInstance> StartAsync(ScriptLoad load, CancellationToken cancellationToken);
}

public interface IScriptInstance : IAsyncDisposable
{
    Task<ScriptResult> InvokeAsync(
        ScriptInvocation invocation,
        Func<string, JsonElement, CancellationToken, Task<object>> call,
        CancellationToken cancellationToken);
}
