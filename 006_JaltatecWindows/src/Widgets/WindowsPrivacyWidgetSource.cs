using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Core.Widgets;
using Jaltatec.Widgets.Abstractions;
using Microsoft.Win32;
using WidgetDemand = Jaltatec.Core.Models.WidgetDemand;

namespace Jaltatec.Windows.Widgets;

/// <summary>
/// The microphone and camera in-use indicator's data: the apps Windows records as using either
/// device right now. It hosts a native sampler in a <see cref="NativeWidgetSource{TState}"/>, so
/// the bar's demand and the data broker's leases drive one shared sampling loop.
/// </summary>
public sealed class WindowsPrivacyWidgetSource : IWidgetSource<PrivacyState>, ISharedWidgetSnapshotSource
{
    /// <summary>
    /// Every member forwards to this source, so bar demand and broker leases share its one sampling
    /// loop.
    /// </summary>
    private readonly NativeWidgetSource<PrivacyState> _source;

    public WindowsPrivacyWidgetSource(ILogger logger)
    {
        _source = new NativeWidgetSource<PrivacyState>(
            new PrivacyWidget(logger),
            PrivacyState.Empty,
            WidgetStateProjection.FromPayload<PrivacyState>,
            logger);
    }

    public string Id => _source.Id;

    public PrivacyState Current => _source.Current;

    public WidgetSnapshot Snapshot => _source.Snapshot;

    public event Action? Changed
    {
        add => _source.Changed += value;
        remove => _source.Changed -= value;
    }

    public event Action? SnapshotChanged
    {
        add => _source.SnapshotChanged += value;
        remove => _source.SnapshotChanged -= value;
    }

    public void SetDemand(WidgetDemand demand) => _source.SetDemand(demand);

    /// <summary>
    /// With no demand given, the lease is taken at Off.
    /// </summary>
    public ISharedDemandLease AcquireDemand(WidgetDemand demand = WidgetDemand.Off) => _source.AcquireDemand(demand);

    public void Dispose() => _source.Dispose();

    /// <summary>
    /// Reads the capability consent store, where Windows stamps each app's last start and stop of
    /// microphone and webcam use; a stop of 0 means the session is still running.
    /// </summary>
    private sealed class PrivacyWidget(ILogger logger) : SampledWidget<PrivacyState>(WidgetCatalog.Privacy, PrivacyState.Empty, logger)
    {
        /// <summary>
        /// Under the current user's hive, so only this user's app usage is seen.
        /// </summary>
        private const string ConsentStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";
        private const string NonPackaged = "NonPackaged";

        protected override PrivacyState Sample(bool detailed) =>
            new(ReadActive("microphone"), ReadActive("webcam"));

        private static MetricSeries<PrivacyAppUsage> ReadActive(string capability)
        {
            // A missing capability key gives an empty series.
            using var root = Registry.CurrentUser.OpenSubKey(ConsentStore + "\\" + capability);
            if (root is null)
            {
                return MetricSeries<PrivacyAppUsage>.Empty;
            }

            var active = new List<PrivacyAppUsage>();
            foreach (var name in root.GetSubKeyNames())
            {
                // NonPackaged holds one subkey per desktop executable; every other subkey is a
                // single packaged app.
                if (string.Equals(name, NonPackaged, StringComparison.OrdinalIgnoreCase))
                {
                    using var desktop = root.OpenSubKey(name);
                    if (desktop is null)
                    {
                        continue;
                    }

                    foreach (var executable in desktop.GetSubKeyNames())
                    {
                        AddIfActive(active, desktop, executable, isPackaged: false);
                    }
                }
                else
                {
                    AddIfActive(active, root, name, isPackaged: true);
                }
            }

            // Oldest start first; no active apps gives the shared Empty series.
            return active.Count == 0
                ? MetricSeries<PrivacyAppUsage>.Empty
                : new MetricSeries<PrivacyAppUsage>(active.OrderBy(static usage => usage.StartedAt));
        }

        private static void AddIfActive(List<PrivacyAppUsage> active, RegistryKey parent, string keyName, bool isPackaged)
        {
            // A key removed between listing and opening is skipped.
            using var key = parent.OpenSubKey(keyName);
            if (key is null)
            {
                return;
            }

            // "as long?" gives null for a missing value or one that is not a QWORD; whether the
            // app counts as active is left to GetActiveUsage.
            var entry = new PrivacyUsageEntry(
                keyName,
                isPackaged,
                key.GetValue("LastUsedTimeStart") as long?,
                key.GetValue("LastUsedTimeStop") as long?);
            if (entry.GetActiveUsage() is { } usage)
            {
                active.Add(usage);
            }
        }
    }
}
