// Stand-in for the outside AdvLogger library (not the real one): the logger behind IXVEVO's
// Global.Log, writing one line per call to a log file.
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace AdvLogger
{
    public class Logger
    {
        private readonly object _lock = new object();

        public string FilePath { get; }

        public Logger(string filePath)
        {
            FilePath = filePath;
        }

        public void TraceIn([CallerMemberName] string member = "") => Write("TRACE", "-> " + member);

        public void TraceOut(string result = null, [CallerMemberName] string member = "") =>
            Write("TRACE", "<- " + member + (result == null ? "" : ": " + result));

        public void Verbose(string format, params object[] args) => Write("VERBOSE", format, args);

        public void Information(string format, params object[] args) => Write("INFO", format, args);

        public void Warning(string format, params object[] args) => Write("WARNING", format, args);

        public void Error(string format, params object[] args) => Write("ERROR", format, args);

        private void Write(string level, string format, params object[] args)
        {
            var message = args == null || args.Length == 0 ? format : string.Format(format, args);
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(FilePath, line);
                }
                catch (IOException)
                {
                    // A log file that cannot be written loses the line, never the caller's work.
                }
            }
        }
    }
}
