/*
 * Holds a log4net ILog whose logging methods send text to the TraceMessage extension instead of
 * writing a file. Each plain message gets a level prefix, and each format call prepends the same
 * prefix to the format string before String.Format. AppenderPathInfo picks a log file path: its
 * constructor probes whether the configured folder accepts a file write, and LogFullPath falls
 * back to a folder under roaming application data when it does not. TimeAppenderPathInfo captures
 * one timestamp per instance and puts that folder into both the configured and the fallback path.
 */
using System;
using System.IO;


namespace DaltaVik
{
    /// <summary>
    /// No log file is printed, Default
    /// </summary>
    internal class EmptyLogger : log4net.ILog
    {
        private static readonly string _logPath;

        static EmptyLogger()
        {
            // Built once per application domain in the static constructor; the name is the current
            // time as a UTC Windows file time, a count of 100 ns ticks, under the base directory's
            // log folder.
            _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $@"log\{DateTime.Now.ToFileTimeUtc()}_log.txt");
        }

        /// <summary>
        /// Debugging output
        /// </summary>
        public bool IsDebugEnabled
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool IsInfoEnabled
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Prompt warning message
        /// </summary>
        public bool IsWarnEnabled
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Error message
        /// </summary>
        public bool IsErrorEnabled
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Fatal error message
        /// </summary>
        public bool IsFatalEnabled
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public log4net.Core.ILogger Logger
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// This explicit implementation answers callers that hold the object as ILoggerWrapper; it
        /// is separate from the public Logger above.
        /// </summary>
        log4net.Core.ILogger log4net.Core.ILoggerWrapper.Logger
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Each new instance traces one line when it is created.
        /// </summary>
        public EmptyLogger()
        {
            "EmptyLogger initialized.".TraceMessage();
        }

        /// <summary>
        /// The message goes through interpolation, so a null message gives "Level: Debug, ." with
        /// nothing between the comma and the period.
        /// </summary>
        public void Debug(object message)
        {
            $"Level: Debug, {message}.".TraceMessage();
        }

        /// <summary>
        /// With no exception, the text after "exception:" is empty, because exception?.Message
        /// yields null.
        /// </summary>
        public void Debug(object message, Exception exception)
        {
            $"Level: Debug, {message}. exception:{exception?.Message}".TraceMessage();
        }

        public void DebugFormat(string format, params object[] args)
        {
            // The prefix is joined to the caller's format before formatting, so placeholders still
            // index args; DebugFormat("{0} of {1}", 2, 5) gives "Level: Debug,2 of 5", with no
            // space after the comma.
            string.Format("Level: Debug," + format, args).TraceMessage();
        }

        public void DebugFormat(string format, object arg0)
        {
            // $ on a literal without holes yields the same text, so this prefix matches the params
            // overload's.
            string.Format($"Level: Debug," + format, arg0).TraceMessage();
        }

        public void DebugFormat(string format, object arg0, object arg1)
        {

            // The one-, two- and three-argument overloads fulfil ILog's fixed-arity members and
            // all end in the same String.Format call.
            string.Format($"Level: Debug," + format, arg0, arg1).TraceMessage();
        }

        public void DebugFormat(string format, object arg0, object arg1, object arg2)
        {
            string.Format($"Level: Debug," + format, arg0, arg1, arg2).TraceMessage();
        }

        public void DebugFormat(IFormatProvider provider, string format, params object[] args)
        {
        }

        public void Error(object message)
        {
            $"Level: Error, {message}.".TraceMessage();
        }

        /// <summary>
        /// Only the exception's Message is kept; its type and stack trace do not reach the trace
        /// line.
        /// </summary>
        public void Error(object message, Exception exception)
        {
            $"Level: Error, {message}. exception:{exception?.Message}".TraceMessage();
        }

        public void ErrorFormat(string format, params object[] args)
        {
            // A placeholder index beyond the supplied arguments makes String.Format throw
            // FormatException; for example, ErrorFormat("{1}", x) throws instead of tracing.
            string.Format("Level: Error," + format, args).TraceMessage();
        }

        public void ErrorFormat(string format, object arg0)
        {
            // A literal brace in the caller's format has to be doubled, as in "{{", because the
            // whole prefixed string is parsed as a format.
            string.Format("Level: Error," + format, arg0).TraceMessage();
        }

        public void ErrorFormat(string format, object arg0, object arg1)
        {
            string.Format("Level: Error," + format, arg0, arg1).TraceMessage();
        }

        public void ErrorFormat(string format, object arg0, object arg1, object arg2)
        {
            string.Format("Level: Error," + format, arg0, arg1, arg2).TraceMessage();
        }

        public void ErrorFormat(IFormatProvider provider, string format, params object[] args)
        {
        }

        /// <summary>
        /// Fatal is handled like every other level: one traced line, and no other action is taken
        /// here.
        /// </summary>
        public void Fatal(object message)
        {
            $"Level: Fatal, {message}.".TraceMessage();
        }

        public void Fatal(object message, Exception exception)
        {
            $"Level: Fatal, {message}. exception:{exception?.Message}".TraceMessage();
        }

        public void FatalFormat(string format, params object[] args)
        {
            // Same shape as the other level formats; only the prefix word differs, so a search for
            // "Level: Fatal," finds these lines.
            string.Format("Level: Fatal," + format, args).TraceMessage();
        }

        public void FatalFormat(string format, object arg0)
        {
            string.Format("Level: Fatal," + format, arg0).TraceMessage();
        }

        public void FatalFormat(string format, object arg0, object arg1)
        {
            string.Format("Level: Fatal," + format, arg0, arg1).TraceMessage();
        }

        public void FatalFormat(string format, object arg0, object arg1, object arg2)
        {
            string.Format("Level: Fatal," + format, arg0, arg1, arg2).TraceMessage();
        }

        public void FatalFormat(IFormatProvider provider, string format, params object[] args)
        {

        }

        /// <summary>
        /// For example, Info("started") traces "Level: Info, started." with the trailing period
        /// added here.
        /// </summary>
        public void Info(object message)
        {
            $"Level: Info, {message}.".TraceMessage();
        }

        public void Info(object message, Exception exception)
        {
            $"Level: Info, {message}. exception:{exception?.Message}".TraceMessage();
        }

        public void InfoFormat(string format, params object[] args)
        {
            // No provider is passed, so numbers and dates in args are formatted with the current
            // culture.
            string.Format("Level: Info," + format, args).TraceMessage();
        }

        public void InfoFormat(string format, object arg0)
        {
            string.Format("Level: Info," + format, arg0).TraceMessage();
        }

        public void InfoFormat(string format, object arg0, object arg1)
        {
            string.Format("Level: Info," + format, arg0, arg1).TraceMessage();
        }

        public void InfoFormat(string format, object arg0, object arg1, object arg2)
        {
            string.Format("Level: Info," + format, arg0, arg1, arg2).TraceMessage();
        }

        public void InfoFormat(IFormatProvider provider, string format, params object[] args)
        {

        }

        /// <summary>
        /// For example, Warn("disk low") traces "Level: Warn, disk low.".
        /// </summary>
        public void Warn(object message)
        {
            $"Level: Warn, {message}.".TraceMessage();
        }

        /// <summary>
        /// Same layout as the other levels' exception overloads: the message, then "exception:" and
        /// the exception's Message.
        /// </summary>
        public void Warn(object message, Exception exception)
        {
            $"Level: Warn, {message}. exception:{exception?.Message}".TraceMessage();
        }

        public void WarnFormat(string format, params object[] args)
        {
            // The prefixed format must keep its placeholders within args, exactly as in the other
            // level format methods.
            string.Format("Level: Warn," + format, args).TraceMessage();
        }

        public void WarnFormat(string format, object arg0)
        {
            string.Format("Level: Warn," + format, arg0).TraceMessage();
        }

        public void WarnFormat(string format, object arg0, object arg1)
        {
            string.Format("Level: Warn," + format, arg0, arg1).TraceMessage();
        }

        public void WarnFormat(string format, object arg0, object arg1, object arg2)
        {
            string.Format("Level: Warn," + format, arg0, arg1, arg2).TraceMessage();
        }

        public void WarnFormat(IFormatProvider provider, string format, params object[] args)
        {
        }
    }

    /// <summary>
    /// Log file path of one appender; falls back to a folder under the user's application data
    /// when the configured folder cannot be written.
    /// </summary>
    public class AppenderPathInfo
    {
        /// <summary>
        /// Access to the log folder
        /// </summary>
        public bool IsAuthorized { get; }

        /// <summary>
        /// The unique name of log appender
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// User folder(without authorization reference only)
        /// </summary>
        public string DirPath { get; }

        /// <summary>
        /// Log file name
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// Max number of log folders kept
        /// </summary>
        public int MaxLogCount { get; }

        /// <summary>
        /// A fixed subfolder of the roaming application data folder, computed again on each read.
        /// </summary>
        public string TempDirPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "alnotor");

        /// <summary>
        /// Virtual so the timed subclass can insert its timestamp folder into the fallback path.
        /// </summary>
        public virtual string TempLogFullPath => Path.Combine(TempDirPath, FileName);


        ///<summary>
        ///Initializes a new instance of the AppenderPathInfo class.
        /// </summary>
        /// <param name="name">The name of more appenders</param>
        /// <param name="dirPath">The folder the log file is stored in</param>
        /// <param name="fileName">name of log file</param>
        public AppenderPathInfo(string name, string dirPath, string fileName, int maxlogCount)
        {
            Name = name;
            DirPath = dirPath;
            FileName = fileName;
            MaxLogCount = maxlogCount;
            // Computed once, here: the check calls the virtual GetLogFullPath, so a subclass's
            // override already runs during base construction.
            IsAuthorized = CheckAccessAuthorized();
        }

        protected virtual string GetLogFullPath()
        {
            // The configured folder joined with the file name, for example a DirPath of logs and a
            // FileName of app.log give logs\app.log.
            return Path.Combine(DirPath, FileName);
        }

        public string LogFullPath()
        {
            // An unwritable configured folder sends the log to the fallback path, which is not
            // probed.
            return IsAuthorized ? GetLogFullPath() : TempLogFullPath;
        }

        protected bool CheckAccessAuthorized()
        {
            // The probed folder is the directory of the full log path, which for the timed
            // subclass includes the timestamp folder.
            var path = GetLogFullPath();
            try
            {
                var folderPath = Path.GetDirectoryName(path);
                // A fresh GUID keeps the probe file's name from colliding with an existing log
                // file.
                var testPath = Path.Combine(folderPath, $"{Guid.NewGuid()}_test.log");
                if (File.Exists(testPath))
                {
                    File.Delete(testPath);
                }
                if (!Directory.Exists(folderPath))
                {
                    // Creating the folder here means that a successful probe leaves the log folder
                    // in place for the appender.
                    Directory.CreateDirectory(folderPath);
                }
                // DeleteOnClose removes the probe file when the stream closes, so a successful
                // check leaves no file behind.
                using (FileStream fs = File.Create(testPath, 1024, FileOptions.DeleteOnClose))
                {
                    using (var sw = new StreamWriter(fs))
                    {
                        // Writing a line checks that the folder accepts data, not only that a file
                        // can be created.
                        sw.WriteLine($"[{DateTime.Now:yyyyMMdd_HHmmss}] Test Log access.");
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure, such as missing rights or an invalid path, counts as not
                // authorized.
                return false;
            }
        }
    }

    /// <summary>
    /// Log File path, Generate a new time-based string folder each time
    /// </summary>
    public class TimeAppenderPathInfo : AppenderPathInfo
    {
        /// <summary>
        /// The timestamp runs from the four-digit year to the seconds and sorts by time; two
        /// instances created within the same second share a folder.
        /// </summary>
        private const string Format = "yyyyMMdd_HHmmss";
        /// <summary>
        /// Field initializers run before the base constructor, so this value is already set when
        /// the base constructor's access check calls GetLogFullPath.
        /// </summary>
        private readonly string _dateTimeString = DateTime.Now.ToString(Format);

        /// <summary>
        /// Initializes a new instance of the TimeAppenderPathInfo class.
        /// </summary>
        /// <param name="name">The name of more appenders</param>
        /// <param name="dirPath">The folder the log file is stored in</param>
        /// <param name="fileName">name of log file</param>
        public TimeAppenderPathInfo(string name, string dirPath, string fileName, int maxlogCount) : base(name, dirPath, fileName, maxlogCount)
        {
        }

        /// <summary>
        /// The fallback path uses the same timestamp folder, so each run keeps its own folder there
        /// as well.
        /// </summary>
        public override string TempLogFullPath => Path.Combine(TempDirPath, _dateTimeString, FileName);

        protected override string GetLogFullPath()
        {
            // The timestamp folder sits between the configured folder and the file name.
            return Path.Combine(DirPath, _dateTimeString, FileName);
        }
    }
}
