namespace Jaltatec.Core.AiUsage;

/// <summary>One account's usage for display.</summary>
public sealed record AiAccountSnapshot(string Label, AiProviderSnapshot Snapshot);
