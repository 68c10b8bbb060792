namespace ValraVan.SharedKernel;

/// <summary>
/// Outcome of an operation that returns no value: success, or failure with an <see cref="Error"/>.
/// Failure is a value, not an exception.
/// </summary>
public class Result
{
    protected Result(bool isSuccess, Error? error)
    {
        IsSuccess = isSuccess;
        Error = error;
    }

    public bool IsSuccess { get; }

    public bool IsFailure => !IsSuccess;

    /// <summary>The failure; null on success.</summary>
    public Error? Error { get; }

    public static Result Success() => new(true, null);

    public static Result Failure(Error error) => new(false, error);

    /// <summary>Runs <paramref name="onSuccess"/> or <paramref name="onFailure"/> by outcome.</summary>
    public TResult Match<TResult>(Func<TResult> onSuccess, Func<Error, TResult> onFailure) =>
        IsSuccess ? onSuccess() : onFailure(Error!);
}

/// <summary>
/// Outcome of an operation that returns a <typeparamref name="T"/> on success, or an
/// <see cref="Error"/> on failure.
/// </summary>
public sealed class Result<T> : Result
{
    private Result(bool isSuccess, T? value, Error? error) : base(isSuccess, error) => Value = value;

    /// <summary>The value; default on failure.</summary>
    public T? Value { get; }

    public static Result<T> Success(T value) => new(true, value, null);

    public static new Result<T> Failure(Error error) => new(false, default, error);

    /// <summary>A value converts to a success result.</summary>
    public static implicit operator Result<T>(T value) => Success(value);

    /// <summary>Failure from a message and a code (see <see cref="ResultErrorCodes"/>).</summary>
    public static Result<T> Failure(string message, string code) => Failure(new Error(code, message));

    /// <summary>Runs <paramref name="onSuccess"/> with the value or <paramref name="onFailure"/> with the error.</summary>
    public TResult Match<TResult>(Func<T, TResult> onSuccess, Func<Error, TResult> onFailure) =>
        IsSuccess ? onSuccess(Value!) : onFailure(Error!);
}
