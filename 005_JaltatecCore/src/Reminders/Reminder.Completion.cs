using System.Text.Json.Serialization;

namespace Jaltatec.Core.Reminders;

public sealed partial record Reminder
{
    /// <summary>
    /// A completed one-off reminder carries CompletedAt; recurring ones roll forward instead and
    /// never count as completed.
    /// </summary>
    [JsonIgnore]
    public bool IsCompleted => CompletedAt is not null;
}
