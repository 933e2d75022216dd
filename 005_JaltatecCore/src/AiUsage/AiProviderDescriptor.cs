namespace Jaltatec.Core.AiUsage;

/// <summary>
/// Static description of an AI provider - who it is and where the user can
/// inspect their usage directly in a browser.
/// </summary>
public sealed record AiProviderDescriptor(string Id, string DisplayName, string DashboardUrl, string StatusPageUrl);
