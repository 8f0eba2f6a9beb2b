using System;

namespace NORSAVEX.Model
{
    /// <summary>
    /// Carries data, an exception and an integer error code, and counts as successful only with no
    /// exception and code 0. All constructors chain to the three-argument one. Any constructor
    /// given an exception sets the code to -999.
    /// </summary>
    public class GLResult<T>
    {
        public T Data { get; private set; }

        public Exception Exception { get; private set; }

        public int ErrorCode { get; private set; }

        public bool IsSuccess => Exception == null && ErrorCode == 0;

        public GLResult(T data)
            : this(data, 0, null)
        {
        }

        public GLResult(Exception exception)
            : this(default(T), exception)
        {
        }

        public GLResult(T data, Exception exception)
            : this(data, -999, exception)
        {
        }

        public GLResult(T data, int errorCode, Exception exception)
        {
            Data = data;
            Exception = exception;
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Builds a result of any type from a code alone. For example, code 5 gives default data,
        /// ErrorCode 5 and an exception reading "error code: 5", while code 0 gives a successful
        /// result.
        /// </summary>
        public static GLResult<TResult> MakeResult<TResult>(int errorCode)
        {
            return new GLResult<TResult>(default(TResult), errorCode, ToException(errorCode));
        }

        private static Exception ToException(int errorCode)
        {
            return errorCode == 0 ? null : new Exception($"error code: {errorCode}");
        }
    }
}
