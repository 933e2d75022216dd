/*
 * Projection delegate for widget sources: takes a Ready snapshot's payload as TState, or keeps the
 * current state when the status is not Ready or the payload is null.
 */
using System.Text.Json;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Core.Widgets;

public static class WidgetStateProjection
{
	public static TState FromPayload<TState>(WidgetSnapshot snapshot, TState current)
		where TState : class
		=> snapshot.Status == WidgetStatus.Ready
			? snapshot.ReadPayload<TState>() ?? current
			: current;
}
