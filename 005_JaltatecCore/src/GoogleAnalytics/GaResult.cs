/*
 * Holds an operation's outcome: a value from Ok, or an error code and message from Fail, read back
 * through Deconstruct.
 */
namespace Jaltatec.Core.GoogleAnalytics;

public sealed record GaResult<T>
{
    public GaResult(T Value, string ErrorCode, string ErrorMessage)
    {
        this.Value = Value;
        this.ErrorCode = ErrorCode;
        this.ErrorMessage = ErrorMessage;
    }

    public T Value { get; init; }
    public string ErrorCode { get; init; }
    public string ErrorMessage { get; init; }

    /// <summary>
    /// Needs both a null error code and a non-null value, so Ok(null) still reports failure.
    /// </summary>
    public bool IsSuccess => ErrorCode == null && (Value != null);

    public static GaResult<T> Ok(T value) => new(value, null!, null!);

    /// <summary>
    /// Value is left at its default here.
    /// </summary>
    public static GaResult<T> Fail(string code, string message) => new(default!, code, message);

    public void Deconstruct(out T Value, out string ErrorCode, out string ErrorMessage)
    {
        Value = this.Value;
        ErrorCode = this.ErrorCode;
        ErrorMessage = this.ErrorMessage;
    }
}
