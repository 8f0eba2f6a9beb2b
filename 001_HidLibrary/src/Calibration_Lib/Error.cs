using System;

namespace Calibration_Lib
{
    /// <summary>
    /// An exception carrying an error code of the type T.
    /// </summary>
    public class Error<T> : Exception
    {
        public T Code { get; }

        public Error(T code, string message) : base(message)
        {
            Code = code;
        }
    }
}
