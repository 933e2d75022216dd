/*
 * Four widget states: loading, ready, stale and unavailable.
 */
namespace Jaltatec.Widgets.Abstractions;

public enum WidgetStatus
{
    Loading,
    Ready,
    Stale,
    Unavailable,
}
