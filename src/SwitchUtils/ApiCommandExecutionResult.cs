/*
 * Carries the outcome of an API command as either a value or an error message, and is built only
 * through the two factory methods because the constructor is private.
 */
using System;

namespace ZalroRia.SwitchUtils
{
    public readonly record struct ApiCommandExecutionResult<TResponse>
    {
        public TResponse? Value { get; }
        public string ErrorMessage { get; }
        public bool IsSuccess { get; }

        private ApiCommandExecutionResult(TResponse? value, string errorMessage, bool isSuccess)
        {
            Value = value;
            ErrorMessage = errorMessage;
            IsSuccess = isSuccess;
        }

        public static ApiCommandExecutionResult<TResponse> Success(TResponse value) =>
            new(value, string.Empty, true);

        public static ApiCommandExecutionResult<TResponse> Failure(string errorMessage)
        {
            // Failure needs a non-blank message, so a failed result always has one to report;
            // Value stays at its default.
            ArgumentException.ThrowIfNullOrWhiteSpace(errorMessage, nameof(errorMessage));
            return new ApiCommandExecutionResult<TResponse>(default, errorMessage, false);
        }
    }
}
