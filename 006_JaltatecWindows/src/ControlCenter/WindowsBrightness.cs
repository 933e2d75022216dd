/*
 * Reads, watches and sets the brightness of a monitor through the WMI namespace root\WMI. Read
 * picks the first active WmiMonitorBrightness instance and captures its instance name, current
 * level and level table in a record. Watch and Set then use that captured Instance name to filter
 * brightness events and to find the matching WmiMonitorBrightnessMethods object. Every query and
 * every returned WMI object is disposed as soon as it has been read.
 */
using System.Management;
using Jaltatec.Core.Models;

namespace Jaltatec.Windows.ControlCenter;

/// <summary>
/// Reads, watches, and writes WMI-exposed panel brightness.
/// </summary>
public sealed record WindowsBrightness(string Instance, byte Current, byte[] Levels)
{
    public static WindowsBrightness? Read()
    {
        using ManagementObjectSearcher searcher = new(@"root\WMI", "SELECT InstanceName, CurrentBrightness, Level FROM WmiMonitorBrightness WHERE Active = TRUE");
        using ManagementObjectCollection results = searcher.Get();
        // Each result is disposed inside the loop, so objects that are skipped or that come after
        // the returned one are still released when enumeration ends.
        foreach (ManagementObject instance in results)
        {
            using (instance)
            {
                // Instances lacking a string name or a byte current value are skipped rather than
                // failing the whole read.
                if (instance["InstanceName"] is string name &&
                    instance["CurrentBrightness"] is byte current)
                {
                    // A missing or non-byte Level property becomes an empty array, so Levels is
                    // never null.
                    return new WindowsBrightness(name, current, instance["Level"] as byte[] ?? []);
                }
            }
        }

        // Null means that no active instance had both a name and a current brightness.
        return null;
    }

    /// <summary>
    /// Subscribes to WMI's native brightness-change notifications rather than polling.
    /// </summary>
    public IDisposable Watch(Action<byte> changed)
    {
        // The query receives events for every monitor, and the handler below filters them.
        ManagementEventWatcher watcher = new(@"root\WMI", "SELECT * FROM WmiMonitorBrightnessEvent");
        watcher.EventArrived += (_, args) =>
        {
            using ManagementBaseObject eventInstance = args.NewEvent;
            // Instance names are compared ignoring case, and only events for the captured monitor
            // with a byte Brightness reach the callback.
            if (string.Equals(eventInstance["InstanceName"] as string, Instance, StringComparison.OrdinalIgnoreCase) &&
                eventInstance["Brightness"] is byte brightness)
            {
                changed(brightness);
            }
        };

        // If Start throws, the watcher is disposed here and the exception is rethrown, so a failed
        // subscription leaves no live watcher behind.
        try
        {
            watcher.Start();
            return new WatcherSubscription(watcher);
        }
        catch
        {
            watcher.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when no active method object matches Instance, or when the
    /// matching one returns a nonzero or missing ReturnValue.
    /// </summary>
    public void Set(byte requested)
    {
        using ManagementObjectSearcher searcher = new(@"root\WMI", "SELECT * FROM WmiMonitorBrightnessMethods WHERE Active = TRUE");
        using ManagementObjectCollection results = searcher.Get();
        foreach (ManagementObject method in results)
        {
            using (method)
            {
                if (!string.Equals(method["InstanceName"] as string, Instance, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using ManagementBaseObject parameters = method.GetMethodParameters("WmiSetBrightness");
                // A Timeout of 0 is passed as uint (0U) to match the method's unsigned parameter.
                parameters["Timeout"] = 0U;
                // The requested value is not sent directly; it is first passed with Levels through
                // ControlCenterRules.SnapBrightness.
                parameters["Brightness"] = ControlCenterRules.SnapBrightness(requested, Levels);
                using ManagementBaseObject result = method.InvokeMethod("WmiSetBrightness", parameters, null);
                if (result?["ReturnValue"] is uint code && code == 0)
                {
                    return;
                }

                // After the matching instance rejects the change, the loop stops without trying
                // other instances and falls through to the throw.
                break;
            }
        }

        throw new InvalidOperationException("The monitor did not accept the brightness change.");
    }

    /// <summary>
    /// Keeps the ManagementEventWatcher COM event sink alive as a first-class disposable object.
    /// </summary>
    private sealed class WatcherSubscription(ManagementEventWatcher watcher) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange makes only the first Dispose call, including one that races with another
            // thread, go on to stop and dispose the watcher.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            try
            {
                watcher.Stop();
            }
            catch
            {
                // Stopping may fail; the watcher is still disposed below.
            }

            watcher.Dispose();
        }
    }
}
