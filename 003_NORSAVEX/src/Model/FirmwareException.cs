/*
 * Exception carrying a FirmwareResult with its message, so catch blocks can read the result code.
 */
using System;

namespace NORSAVEX.Model
{
    public class FirmwareException : Exception
    {
        public FirmwareException(FirmwareResult result, string message) : base(message)
        {
            FWResult = result;
        }

        public FirmwareResult FWResult { get; }
    }
}
