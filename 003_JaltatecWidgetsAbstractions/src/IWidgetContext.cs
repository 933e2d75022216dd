/*
 * Gives a widget its instance id, settings, data client and state sink.
 */
namespace Jaltatec.Widgets.Abstractions;

public interface IWidgetContext
{
    string InstanceId { get; }

    WidgetSettingsSnapshot Settings { get; }

    IWidgetDataClient Data { get; }

    IWidgetStateSink State { get; }
}
