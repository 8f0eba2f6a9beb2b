/*
 * Picks a console or a WPF front end from the name of the parent process. ProcessExtensions finds
 * that parent through the Windows "Process" performance counters. When the parent is cmd, or the
 * lookup fails, Main creates a console and parses the arguments into Options. It then maps the
 * first set flag, in a fixed priority order, to a CalibrationCmd.CalCmd value and runs that
 * command before freeing the console. Otherwise it starts a WPF Application with MainWindow.
 * ISHSetting.Init runs first on both paths.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using CommandLine;
using CommandLine.Text;
using Calibration_Lib;
using System.Diagnostics;
using System.Windows.Threading;





namespace CalibrationTool
{
    class Program
    {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(Int32 input);
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool FreeConsole();
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool AllocConsole();
        [STAThread]
        static void Main(string[] args)
        {
            // The default is "cmd", so when the parent lookup below throws, the tool falls back to
            // the console path.
            string g_type = "cmd";
            ISHSetting mds = new ISHSetting();
            mds.Init();

            try
            {
                var currentProcess = Process.GetCurrentProcess();  //current process
                var parentProcess = ProcessExtensions.Parent(currentProcess);// parent process

                // ProcessName carries no ".exe", so a launch from cmd.exe gives "cmd". The Equals
                // test below is exact and case-sensitive, so any other parent takes the GUI
                // branch.
                g_type = parentProcess.ProcessName;
            }
            catch (Exception e)
            {

            }

            if (g_type.Equals("cmd"))
            {
                // Gives the process a console for the command's output; FreeConsole below releases
                // it.
                AllocConsole();

                var options = new Options();

                // If parsing fails, no command runs and the console is still freed.
                if (CommandLine.Parser.Default.ParseArguments(args, options))
                {
                    CalibrationCmd.CalCmd mode;

                    // Only the first set flag in this chain counts. For example, "-c -d" sets both
                    // Refspad and CrossTalk64, but Refspad is tested first and wins. With no mode
                    // flag set, the result is invalidCmd.
                    if (options.refspad_nvm)
                        mode = CalibrationCmd.CalCmd.refspad_nvm; 
                    else if (options.offset_nvm)
                        mode = CalibrationCmd.CalCmd.offset_nvm;
                    else if (options.Refspad)
                        mode = CalibrationCmd.CalCmd.Refspad;
                    else if (options.CrossTalk64)
                        mode = CalibrationCmd.CalCmd.CrossTalk64;
                    else if (options.CrossTalk16)
                        mode = CalibrationCmd.CalCmd.CrossTalk16;
                    else if (options.Offset64)
                        mode = CalibrationCmd.CalCmd.Offset64;
                    else if (options.Offset16)
                        mode = CalibrationCmd.CalCmd.Offset16;
                    else if (options.Calibrateall)
                        mode = CalibrationCmd.CalCmd.Calibrateall;
                    else if (options.Accuracy16)
                        mode = CalibrationCmd.CalCmd.Accuracy16;
                    else if (options.Accuracy64)
                        mode = CalibrationCmd.CalCmd.Accuracy64;
                    else if (options.Version)
                        mode = CalibrationCmd.CalCmd.Version;
					else if (options.HWCheck)
                        mode = CalibrationCmd.CalCmd.HWCheck;
                    else if (options.ChangeMode)
                        mode = CalibrationCmd.CalCmd.ChangeMode;
                    else
                        mode = CalibrationCmd.CalCmd.invalidCmd;

                    // WriteToISS (-x) is not a mode; it is passed along with whichever mode was
                    // chosen.
                    CalibrationCmd Cmd = new CalibrationCmd(mode, options.WriteToISS);
                    Cmd.ProcessCmd();
                }

                FreeConsole();
            }
            else
            {
                try
                {
                    // Run blocks until the window closes, and any exception it throws is shown as
                    // a message box.
                    Application app = new Application();
                    app.Run(new MainWindow());
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
        }

        /// <summary>
        /// Finds a process's parent through performance counters. Instances of processes that share
        /// a name are named "name", "name#1", "name#2" and so on.
        /// </summary>
        public static class ProcessExtensions
        {
            /// <summary>
            /// Tries each instance name in turn and reads its "ID Process" counter until the value
            /// equals pid. For example, with three "cmd" processes it tries "cmd", "cmd#1" and
            /// "cmd#2". If none match, it returns the last name tried, or null when no process has
            /// that name.
            /// </summary>
            private static string FindIndexedProcessName(int pid)
            {
                var processName = Process.GetProcessById(pid).ProcessName;
                var processesByName = Process.GetProcessesByName(processName);
                string processIndexdName = null;

                for (var index = 0; index < processesByName.Length; index++)
                {
                    processIndexdName = index == 0 ? processName : processName + "#" + index;
                    using (var processId = new PerformanceCounter("Process", "ID Process", processIndexdName))
                    {
                        // NextValue returns a float, so it is cast to int for the comparison.
                        if ((int)processId.NextValue() == pid)
                        {
                            return processIndexdName;
                        }
                    }
                }

                return processIndexdName;
            }

            /// <summary>
            /// The "Creating Process ID" counter holds the creator's pid. GetProcessById throws if
            /// that process has exited, and Main's catch then keeps the "cmd" default.
            /// </summary>
            private static Process FindPidFromIndexedProcessName(string indexedProcessName)
            {
                using (var parentId = new PerformanceCounter("Process", "Creating Process ID", indexedProcessName))
                    return Process.GetProcessById((int)parentId.NextValue());
            }

            public static Process Parent(Process process)
            {
                return FindPidFromIndexedProcessName(FindIndexedProcessName(process.Id));
            }
        }

        /// <summary>
        /// Each flag sets one bool by its short or long name; for example, -c or --ref sets
        /// Refspad.
        /// </summary>
        private class Options
        {
            [Option('v', "ver", HelpText = "API and UDriver Version")]
            public bool Version { get; set; }

            [Option('a', "ref_nvm", HelpText = "refspad from NVM")]
            public bool refspad_nvm { get; set; }
            [Option('b', "off_nvm", HelpText = "8x8 offset from NVM")]
            public bool offset_nvm { get; set; }
            [Option('c', "ref", HelpText = "calibrate of refspad")]
            public bool Refspad { get; set; }
            [Option('d', "xt64", HelpText = "calibrate of 8x8 xtalk")]
            public bool CrossTalk64 { get; set; }
            [Option('x', "PDT", HelpText = "Save to PDT")]
            public bool WriteToISS { get; set; }

            [Option('e', "xt16", HelpText = "calibrate of 4x4 xtalk")]
            public bool CrossTalk16 { get; set; }

            [Option('f', "off64", HelpText = "calibrate of 8x8 offset")]
            public bool Offset64 { get; set; }
            [Option('g', "off16", HelpText = "calibrate of 4x4 offset")]
            public bool Offset16 { get; set; }
            [Option('k', "cal_all", HelpText = "calibrate of all")]
            public bool Calibrateall { get; set; }
            [Option('h', "acc16", HelpText = "4x4 accuracy")]
            public bool Accuracy16 { get; set; }
            [Option('i', "acc64", HelpText = "8x8 accuracy")]
            public bool Accuracy64 { get; set; }
            [Option('j', "hw", HelpText = "HWCheck")]
            public bool HWCheck { get; set; }
            [Option('m', "mo", HelpText = "ChangeMode")]
            public bool ChangeMode { get; set; }
            /// <summary>
            /// Receives the parser's error state, which GetUsage passes to
            /// DefaultParsingErrorsHandler.
            /// </summary>
            [ParserState]
            public IParserState LastParserState { get; set; }

            /// <summary>
            /// Builds help text from the Option attributes and adds any parsing errors.
            /// </summary>
            [HelpOption]
            public string GetUsage()
            {
                return HelpText.AutoBuild(this,
                    (HelpText current) => HelpText.DefaultParsingErrorsHandler(this, current));
            }
        }
    
    }
}
