namespace Jaltatec.Core.Models;

/// <summary>
/// Bar layout of the clock. The order is the order of the options panel, which casts the selected
/// index. The bar item styles the two-line Stacked text under the name VerticalBars.
/// </summary>
public enum ClockLayout
{
    Time,
    Date,
    Inline,
    Stacked,

    VerticalBars = Stacked,
}

/// <summary>
/// Date pattern of the clock, in the options panel's order. Short is "dd MMM".
/// </summary>
public enum ClockDatePreset
{
    Short,
    Numeric,
    NumericWithYear,
    Long,
    Custom,
}
