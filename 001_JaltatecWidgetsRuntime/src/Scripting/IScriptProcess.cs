/*
 * Abstracts a started script worker: its three standard streams, forced termination and a timed
 * wait for exit.
 */
namespace Jaltatec.Widgets.Runtime.Scripting;

internal interface IScriptProcess : IDisposable
{
    Stream Input { get; }
    Stream Output { get; }
    Stream Errors { get; }
    void Kill();
    bool WaitForExit(int milliseconds);
}
