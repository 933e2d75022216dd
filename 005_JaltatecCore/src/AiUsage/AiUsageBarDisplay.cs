namespace Jaltatec.Core.AiUsage;

/// <summary>
/// What the AI usage bar item shows, in the options panel's order. Stored by name.
/// </summary>
public enum AiUsageBarDisplay
{
    Session,
    Weekly,
    SessionAndWeekly,
    IconOnly,
}
