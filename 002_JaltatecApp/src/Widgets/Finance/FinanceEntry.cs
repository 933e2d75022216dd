/*
 * Pairs one watched finance item with either its quote or an error message.
 */
using Jaltatec.Core.Finance;

namespace Jaltatec_App.Widgets.Finance;

internal sealed record FinanceEntry(FinanceWatchItem Item, FinanceQuote? Quote, string? Error);
