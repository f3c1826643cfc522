/*
 * Success-or-failure results: Result<TValue, TError> holds a value or an error, and Result<TError>
 * holds only an error. Private constructors leave the static factories and the implicit
 * conversions as the only ways to build one. The side that is not set holds its type's default.
 */
namespace CallControl.Utilities
{
    public class Result<TValue, TError>
    {
        private Result(bool isSuccess, TValue value, TError error)
        {
            IsSuccess = isSuccess;
            Value = value;
            Error = error;
        }

        public bool IsSuccess { get; }
        public bool IsFailure => !IsSuccess;
        public TValue Value { get; }
        public TError Error { get; }

        public static Result<TValue, TError> Success(TValue value) => new(true, value, default!);
        public static Result<TValue, TError> Failure(TError error) => new(false, default!, error);

        /// <summary>
        /// Lets a method return a bare value or error where the result type is expected, for
        /// example return 5 or return "bad" for Result&lt;int, string&gt;.
        /// </summary>
        public static implicit operator Result<TValue, TError>(TValue value) => Success(value);
        public static implicit operator Result<TValue, TError>(TError error) => Failure(error);
    }

    public class Result<TError>
    {
        private Result(bool isSuccess, TError error)
        {
            IsSuccess = isSuccess;
            Error = error;
        }

        public bool IsSuccess { get; }
        public bool IsFailure => !IsSuccess;
        public TError Error { get; }

        public static Result<TError> Success() => new(true, default!);
        public static Result<TError> Failure(TError error) => new(false, error);
    }
}
