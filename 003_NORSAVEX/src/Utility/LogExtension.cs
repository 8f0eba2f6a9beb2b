/*
 * Writes a message to Trace with a month-day time stamp, printing N/A for a null message.
 */
using System;
using System.Diagnostics;

namespace NORSAVEX.Utility
{
    internal static class LogExtension
    {
        internal static void TraceMessage(this string message)
        {
            Trace.TraceInformation($"{DateTime.Now.ToString("MM-dd HH:mm:ss.fff")} {message ?? "N/A"}");
        }
    }
}
