using System;
using System.IO;
using AdvLogger;

namespace IXVEVO
{
    /// <summary>
    /// The framework's logger, writing to IXVEVO.log in the temporary folder.
    /// </summary>
    public static class Global
    {
        public static Logger Log { get; } = new Logger(Path.Combine(Path.GetTempPath(), "IXVEVO.log"));

        public static void LogException(Exception e)
        {
            Log.Error("{0}: {1}", e.GetType().FullName, e.Message);
            Log.Verbose("{0}", e.StackTrace);
        }
    }
}
