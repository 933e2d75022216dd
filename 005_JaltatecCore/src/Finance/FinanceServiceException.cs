namespace Jaltatec.Core.Finance;

/// <summary>
/// A failed quote or search. Code "symbol" is an unknown symbol (only that row fails), "rate" a
/// rate limit (with <see cref="RetryAfter"/> when the provider says), anything else counts as
/// offline.
/// </summary>
public sealed class FinanceServiceException(string code, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string Code { get; } = code;

    public TimeSpan? RetryAfter { get; init; }
}
