/*
 * Wraps an installed widget package in a replaceable generation that pairs a data-broker client
 * with a NativeWidgetSource, whose renderer is either the package's script widget or a
 * manifest-driven DeclarativeWidget. SetDemand stores the requested demand and pushes it through
 * Apply, which forces Off whenever permission is not granted and logs only start and stop
 * transitions. Restart stops and disposes the current generation, builds a new one and reapplies
 * the last requested demand. QueueHostAction hands host actions to the script when there is one,
 * and otherwise debounces them per control with one-shot dispatcher timers.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Core.Widgets;
using Jaltatec.Core.Widgets.Data;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec.Widgets.Abstractions;
using Jaltatec.Widgets.Runtime;
using Jaltatec.Widgets.Runtime.Scripting;
using Microsoft.UI.Dispatching;
using WidgetDemand = Jaltatec.Core.Models.WidgetDemand;

namespace Jaltatec_App.Widgets.Declarative;

/// <summary>Turns an installed package into a host-managed widget instance.</summary>
/// <remarks>
/// A script-enabled package swaps the manifest renderer for a
/// <see cref="ScriptWidget"/>; either way the host sees the same <see cref="IWidget"/> contract.
/// </remarks>
internal sealed class DeclarativeWidgetSource : IWidgetSource<WidgetSnapshot>, IDisposable
{
    private readonly WidgetDataBroker _broker;
    private readonly Func<bool> _isGranted;
    private readonly Func<WidgetSettingsSnapshot> _settings;
    private readonly ILogger _logger;
    private readonly Func<ScriptWidget?> _createScript;
    private readonly IWidgetLogStore _logs;
    /// <summary>
    /// Holds at most one pending timer per control name; a newer request for the same control
    /// replaces the older timer.
    /// </summary>
    private readonly Dictionary<string, DispatcherQueueTimer> _hostActions = [];
    /// <summary>
    /// Restart replaces this; Current and Script always read through it, so they follow the newest
    /// generation.
    /// </summary>
    private Generation _current;
    /// <summary>
    /// Keeps the demand as requested, even when Apply turns it into Off, so that a restarted
    /// generation gets the original request back.
    /// </summary>
    private WidgetDemand _requested;
    private bool _disposed;

    public DeclarativeWidgetSource(
        WidgetPackage package,
        WidgetDataBroker broker,
        Func<bool> isGranted,
        Func<WidgetSettingsSnapshot> settings,
        ILogger logger,
        Func<ScriptWidget?> createScript,
        IWidgetLogStore logs)
    {
        Package = package;
        // A package without a manifest is rejected before any client or generation is created.
        Definition = package.Manifest ?? throw new ArgumentException("The package is not valid.", nameof(package));
        _broker = broker;
        _isGranted = isGranted;
        _settings = settings;
        _logger = logger;
        _createScript = createScript;
        _logs = logs;
        _current = CreateGeneration();
    }

    public WidgetPackage Package { get; }
    public DeclarativeWidgetManifest Definition { get; }
    public string Id => Definition.Id;
    public WidgetSnapshot Current => _current.Inner.Snapshot;
    public ScriptWidget? Script => _current.Script;
    public event Action? Changed;

    /// <summary>
    /// The result says whether the action was accepted or queued, not whether run was called or
    /// succeeded.
    /// </summary>
    public bool QueueHostAction(string control, DispatcherQueue dispatcher, Func<bool> run)
    {
        if (_disposed || !_isGranted())
        {
            return false;
        }

        var script = Script;
        if (script is not null)
        {
            return script.EnqueueHostAction(control, async token =>
            {
                var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // run executes on the dispatcher and is skipped when the token was cancelled, the
                // source was disposed, a Restart replaced the script or permission was revoked. If
                // the dispatcher refuses the work item, the action reports false.
                if (!dispatcher.TryEnqueue(() => completion.TrySetResult(
                        !token.IsCancellationRequested && !_disposed
                        && ReferenceEquals(Script, script) && _isGranted() && run())))
                {
                    return false;
                }

                // WaitAsync lets cancellation end the wait even if the dispatcher never runs the
                // queued callback.
                return await completion.Task.WaitAsync(token).ConfigureAwait(false);
            }) is not null;
        }

        // Static packages coalesce on the UI thread.
        if (_hostActions.Remove(control, out var pending))
        {
            // Stopping the earlier timer means that, of several calls within ActionDebounce, only
            // the last one runs.
            pending.Stop();
        }

        var timer = dispatcher.CreateTimer();
        timer.IsRepeating = false;
        timer.Interval = ScriptWidget.ActionDebounce;
        timer.Tick += (_, _) =>
        {
            // Ignores a tick from a timer that is no longer the one registered for this control.
            if (!_hostActions.TryGetValue(control, out var current) || !ReferenceEquals(current, timer))
            {
                return;
            }

            // The entry is removed before run, so run can queue a new action for the same control.
            _hostActions.Remove(control);
            if (!_disposed && _isGranted())
            {
                run();
            }
        };
        _hostActions.Add(control, timer);
        timer.Start();
        return true;
    }

    private void ClearHostActions()
    {
        foreach (var timer in _hostActions.Values)
        {
            timer.Stop();
        }

        _hostActions.Clear();
    }

    public void SetDemand(WidgetDemand demand)
    {
        if (_disposed)
        {
            return;
        }

        _requested = demand;
        if (demand == WidgetDemand.Off)
        {
            // Turning demand off also cancels debounced actions that are still pending.
            ClearHostActions();
        }

        Apply(_current, demand);
    }

    public void Restart()
    {
        if (_disposed)
        {
            return;
        }

        var old = _current;
        ClearHostActions();
        // Applying Off first lowers the client's demand and logs the stop before the old
        // generation is disposed.
        Apply(old, WidgetDemand.Off);
        // Unsubscribing stops late changes from the old source from reaching listeners of this
        // source.
        old.Inner.Changed -= OnInnerChanged;
        old.Dispose();

        _current = CreateGeneration();
        Apply(_current, _requested);
        // Listeners are told because Current now comes from the new generation, starting at its
        // loading snapshot.
        Changed?.Invoke();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Apply(_current, WidgetDemand.Off);
        _disposed = true;
        ClearHostActions();
        _current.Inner.Changed -= OnInnerChanged;
        _current.Dispose();
    }

    private Generation CreateGeneration()
    {
        WidgetSettingsSnapshot settings;
        try
        {
            settings = _settings();
        }
        catch (Exception ex)
        {
            _logger.Error($"Could not read the settings of widget package {Definition.Id}; using defaults.", ex);
            // If reading the settings fails, the generation is still built, using the manifest
            // defaults.
            settings = Definition.DefaultSettings();
        }

        // The client is created first, so the catch below disposes it if the script factory or the
        // source constructor throws.
        var client = _broker.CreateClient(Definition.Manifest, Definition.Id);
        try
        {
            // A script package supplies its own renderer; otherwise the manifest is rendered.
            var script = _createScript?.Invoke();
            var inner = new NativeWidgetSource<WidgetSnapshot>(
                (IWidget?)script ?? new DeclarativeWidget(Definition, TimeSpan.FromMilliseconds(80), _logs),
                WidgetSnapshot.Loading, static (snapshot, _) => snapshot, _logger, client, settings);
            inner.Changed += OnInnerChanged;
            return new Generation(client, inner, script);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private void Apply(Generation generation, WidgetDemand demand)
    {
        // Permission is checked on each call, so revoking it turns the generation off whatever was
        // requested.
        if (!_isGranted())
        {
            demand = WidgetDemand.Off;
        }

        // The two WidgetDemand types are converted by their underlying value.
        generation.Client.SetDemand((Jaltatec.Widgets.Abstractions.WidgetDemand)demand);
        generation.Inner.SetDemand(demand);
        var active = demand != WidgetDemand.Off;
        if (generation.Active != active)
        {
            // One lifecycle line per transition, not per demand change.
            generation.Active = active;
            Log(WidgetLogLevel.Debug, "lifecycle", active ? "Started." : "Stopped.");
        }
    }

    internal void Log(WidgetLogLevel level, string source, string message) =>
        _logs.Write(new WidgetLogEntry(DateTimeOffset.UtcNow, Id, level, source, message));

    private void OnInnerChanged() => Changed?.Invoke();

    private sealed record Generation(
        WidgetDataClient Client,
        NativeWidgetSource<WidgetSnapshot> Inner,
        ScriptWidget? Script) : IDisposable
    {
        /// <summary>
        /// Starts false, so the first demand other than Off logs "Started.".
        /// </summary>
        public bool Active { get; set; }

        public void Dispose()
        {
            Inner.Dispose();
            Client.Dispose();
        }
    }
}
