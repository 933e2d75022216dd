/*
 * Implements the settings save debounce on a DispatcherQueue timer. Each Restart cancels the
 * pending run and schedules one callback, which fires once on the dispatcher thread unless Stop
 * clears it first.
 */
using Jaltatec.Core.Settings;
using Microsoft.UI.Dispatching;

namespace Jaltatec_App.Settings;

/// <summary>
/// Debounce timer that fires on the UI thread; Jaltatec.Core cannot reference Microsoft.UI.
/// </summary>
internal sealed class DispatcherSettingsSaveTimer : ISettingsSaveTimer
{
	readonly DispatcherQueueTimer _timer;
	Action? _callback;

	public DispatcherSettingsSaveTimer( DispatcherQueue dispatcher )
	{
		_timer = dispatcher.CreateTimer();
		// Because the timer does not repeat, each Restart produces at most one tick.
		_timer.IsRepeating = false;
		_timer.Tick += OnTick;
	}

	public void Restart( TimeSpan delay, Action callback )
	{
		_timer.Stop();
		_callback = callback;
		_timer.Interval = delay;
		_timer.Start();
	}

	public void Stop()
	{
		_timer.Stop();
		_callback = null;
	}

	void OnTick( DispatcherQueueTimer sender, object args )
	{
		var callback = _callback;

		// The callback is cleared before it is invoked, so a Restart made from inside the callback
		// keeps its new callback.
		_callback = null;
		callback?.Invoke();
	}
}
