/*
 * Holds one error record whose time is captured when it is created and whose ToString renders it
 * as a single log line.
 */
using NORSAVEX.Model;
using System;

namespace NORSAVEX.Utility
{
    /// <summary>One error the tool met: its exit code, message and where it happened.</summary>
    public class ToolErrorEntry
    {
        public UpdateCapacityExitCode ExitCode { get; }

        public string Message { get; }

        public string SourceName { get; }

        public string MethodName { get; }

        /// <summary>
        /// Local time, taken when the entry is constructed.
        /// </summary>
        public DateTime Time { get; } = DateTime.Now;

        public ToolErrorEntry(UpdateCapacityExitCode exitCode, string message, string sourceName, string methodName)
        {
            ExitCode = exitCode;
            Message = message;
            SourceName = sourceName;
            MethodName = methodName;
        }

        public override string ToString()
        {
            // The exit code appears by name and by number, and a null message prints as N/A.
            return $"[{Time:HH:mm:ss.fff}] {ExitCode}({(int)ExitCode}) {SourceName}.{MethodName}: {Message ?? "N/A"}";
        }
    }
}
