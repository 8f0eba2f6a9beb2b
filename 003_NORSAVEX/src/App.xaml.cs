/*
 * Handles the tool's whole start-to-exit path. Startup takes a system-wide named mutex so only one
 * copy runs, then parses the command line, answers help requests and sets up the logger. RunApp
 * then chooses a view model and window: a unit-test path, an error path when AppCoreContext fails
 * to initialize, a multi-monitor path or a single-device path. Every early failure records an
 * UpdateCapacityExitCode in ToolErrorTracker and shuts down with Environment.ExitCode. Sleep
 * prevention is switched on in RunApp and undone in OnExit, which also logs the final code when
 * the logger is ready.
 */
using DaltaVik;
using NORSAVEX.Model;
using NORSAVEX.Utility;
using NORSAVEX.ViewModel;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ParameterInfo = NORSAVEX.Model.ParameterInfo;

namespace NORSAVEX
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Name of the system-wide mutex. Every process that opens this same name shares one mutex,
        /// so changing it would let copies built with different names run side by side.
        /// </summary>
        private const string AppKey = "HP_NORSAVEX";

        /// <summary>
        /// Held in a field so the mutex stays referenced for the life of the application rather
        /// than only during CheckAppSingleton.
        /// </summary>
        Mutex _mutex;
        private string _helpMessage;

        /// <summary>
        /// Exit can happen before the logger exists, for example for a second copy or invalid
        /// parameters, so logging is attempted only when IsReady is true.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            SystemSleep.RestoreForCurrentThread();
            base.OnExit(e);
            if (LoggerHost.Current.IsReady)
            {
                try
                {
                    // Casting to the enum logs the code's name next to its number. If this throws,
                    // the catch logs only the number.
                    LoggerHost.Current.Logger.Info($"Application Exit. exit code:{(UpdateCapacityExitCode)e.ApplicationExitCode}({e.ApplicationExitCode})");
                }
                catch (Exception)
                {
                    LoggerHost.Current.Logger.Info($"Application Exit. exit code:{e.ApplicationExitCode}");
                }
            }
        }
        
        /// <summary>
        /// createdNew is true only when this process created the named mutex and false when another
        /// running copy already holds it. WaitOne with a zero timeout tries to take ownership
        /// without blocking, and its result does not affect the return value.
        /// </summary>
        bool CheckAppSingleton()
        {
            // fix #issue 2 : only allow one copy of this app
            // reference: http://stackoverflow.com/questions/129753/check-if-another-instance-of-application-is-runnning
            bool createdNew;
            _mutex = new Mutex(false, AppKey, out createdNew);
            _mutex.WaitOne(TimeSpan.Zero);
            // The below line is to eliminate #Bug 40302 - Authentication fail when use norsavex tool
            System.GC.Collect(); //< Note that this is still broken for some versions of .NET

            return createdNew;
        }

        /// <summary>
        /// Creates the "log" folder under the application directory when it is absent. It runs only
        /// on the custom-log-path branch, just before that logger is initialized.
        /// </summary>
        private void InitInternalLogPath()
        {
            var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
        }

        /// <summary>
        /// The steps run in a fixed order. The singleton check comes first, so a second copy exits
        /// before it parses input or touches any log. After that come parameters, then help, then
        /// the logger, then RunApp. Because RunApp is awaited inside the try, its exceptions also
        /// reach the catch below.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            try
            {
                // The logger is not set up yet, so this error goes only to the tracker and the
                // exit code.
                if (!CheckAppSingleton())
                {
                    ToolErrorTracker.Current.AddError(UpdateCapacityExitCode.ERROR_TOOL_ALREADY_RUNNING);
                    ShutdownApp();
                    return;
                }

                ParameterInfo info;
                // Fix #Bug 39385 - Encoding with Special Characters on Launch
                if (!ParameterInfo.TryParse(e.Args, out info))
                {
                    ConsoleHelper.WriteLine("Invalid parameters\n");
                    ToolErrorTracker.Current.AddError(UpdateCapacityExitCode.ERROR_INVALID_PARAMENTERS);
                    ShutdownApp();
                    return;
                }

                // No ShutdownApp here, because ShowHelpMessage always shuts down in its finally
                // block.
                if (info.IsHelp)
                {
                    ShowHelpMessage();
                    return;
                }

                // Disabling the logger takes priority: with both options set, only the console
                // logger is used and the custom path is ignored.
                bool loggerIsReady;
                if (info.IsChangeLogPath && !info.IsDisableLogger)
                {
                    InitInternalLogPath();
                    loggerIsReady = LoggerHost.Current.Init(info.LogPath);
                }
                else if (info.IsDisableLogger)
                {
                    loggerIsReady = LoggerHost.Current.InitConsole();
                }
                else
                {
                    loggerIsReady = LoggerHost.Current.Init();
                }

                // Without a working logger the tool stops before any device work starts.
                if (!loggerIsReady)
                {
                    ToolErrorTracker.Current.AddError(UpdateCapacityExitCode.ERROR_LOG_INIT_FAILED);
                    ShutdownApp();
                    return;
                }
                LoggerHost.Current.Logger.LogVersion(this.GetType().Assembly.GetName());
                LoggerHost.Current.Logger.Debug(info.ToString());

                ((ITraceHardware)LoggerHost.Current.Logger).PrintSystemInfoAsync();
                // Logged here because the logger did not exist yet when the mutex was opened.
                LoggerHost.Current.Logger.Info($"Open mutex. Key:{AppKey}");

                await RunApp(info);
            }
            catch (Exception ex)
            {
                // Any failure, including one from RunApp, is recorded as UNKNOWN with the
                // exception message before shutdown.
                LoggerHost.Current.Logger?.Error("An error occurred during application startup.", ex);
                ToolErrorTracker.Current.AddError(UpdateCapacityExitCode.UNKNOWN, ex.Message);
                ShutdownApp();
            }
        }

        /// <summary>
        /// Every branch below builds its view model and runs it even when the UI is hidden, so
        /// hidden mode does the same work with no window.
        /// </summary>
        private async Task RunApp(ParameterInfo info)
        {
            // Keeps the system awake while updating. OnExit restores the normal sleep behaviour.
            SystemSleep.PreventForCurrentThread(true);

            // The handler only logs the exception. It does not stop the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // language feature
            LoadLanguage();
            // Initialize specialized views/ViewModel
            if (DebugerConditional.Current.IsUnitTest)
            {
                // current process will show UI but no MCU hardware connection.
                var core = new HubDeviceCore(info);

                //#issue 80
                // run UI Test for UT, no MOP - build HubDeviceCore
                var mainWindowUnitTest = new MainWindowViewModel(core, info);
                if (!info.IsUIHidden){ // Fix #Bug 39849 - "-h" Causing Unwanted ProgressBar
                    var mainWindow = new MainWindow(mainWindowUnitTest);
                    mainWindow.Show();
                }
                // Unit-test mode builds HubDeviceCore directly and skips AppCoreContext entirely.
                await mainWindowUnitTest.InitializeAsync();
                return;
            }

            // initialize AppCoreContext
            bool initialized = AppCoreContext.Current.Initialize(info);

            // When no device was detected, USB topology details are written to the log first. The
            // error view model then receives the exit code that the context chose.
            if (!initialized)
            {
                if (AppCoreContext.Current.IsDeviceNotDetected)
                {
                    await ((ITraceHardware)LoggerHost.Current.Logger).PrintUSBViewInfoAsync("GL_QueryHubToken");
                }

                var mainWindowError = new MainWindowViewModel();
                if (!info.IsUIHidden) // Fix #Bug 39849 - "-h" Causing Unwanted ProgressBar
                {
                    var mainWindow = new MainWindow(mainWindowError);
                    mainWindow.Show();
                }
                mainWindowError.HandleDevcieError(AppCoreContext.Current.ExitCode, info);
            }
            else if (AppCoreContext.Current.Core.MonitorCount > 1)
            {
                // start multi-monitor continue upgrade.
                var mms = new MultiMonitorViewModel(AppCoreContext.Current.Core, info);

                // Reached only when initialization succeeded and more than one monitor is present.
                if (!info.IsUIHidden)
                {
                    var mainWindow = new MultiMonitorMainWindow(mms);
                    mainWindow.Show();
                }
                
                // Automation runs the whole workflow without input. Otherwise the view model waits
                // for user interaction after InitializeAsync.
                if (info.EnableAutomation)
                {
                    await mms.PerformAutomatedWorkflowAsync();
                }
                else
                {
                    await mms.InitializeAsync();
                }
            }
            else
            {
                // Initialized with at most one monitor, so the single-device view model is used.
                var mwsModel = new MainWindowViewModel(AppCoreContext.Current.Core, info);
                if (!info.IsUIHidden) // Fix #Bug 39849 - "-h" Causing Unwanted ProgressBar
                {
                    var mainWindow = new MainWindow(mwsModel);
                    mainWindow.Show();
                }
                await mwsModel.InitializeAsync();
            }
        }
            

        /// <summary>
        /// Whatever value Environment.ExitCode holds at this moment becomes the process result.
        /// </summary>
        private void ShutdownApp()
        {
            Shutdown(Environment.ExitCode);
        }

        /// <summary>
        /// Prints the tool version followed by the embedded help text to the console. It always
        /// closes the console and shuts down, whether reading succeeds or fails.
        /// </summary>
        private void ShowHelpMessage()
        {
            try
            {
                var myAssembly = Assembly.GetExecutingAssembly();
                var helpFile = @"NORSAVEX.Resource.CommandHelper.txt";
                // A missing resource makes GetManifestResourceStream return null. The StreamReader
                // constructor then throws, and the catch records ERROR_FAILED.
                using (Stream appStream = myAssembly.GetManifestResourceStream(helpFile))
                {
                    using (StreamReader streamReader = new StreamReader(appStream))
                    {
                        var version = myAssembly.GetName().Version;
                        _helpMessage = $"\n" +
                                       $"Version: {version}" +
                                       $"\n{streamReader.ReadToEnd()}";
                        ConsoleHelper.WriteLine(_helpMessage);
                    }
                }
            }
            catch (Exception)
            {
                ToolErrorTracker.Current.AddError(UpdateCapacityExitCode.ERROR_FAILED);
            }
            finally
            {
                ConsoleHelper.Close();
                ShutdownApp();
            }
        }

        /// <summary>
        /// Objects that are not Exception instances are ignored.
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                LoggerHost.Current.Logger.Error("[AppDomain.CurrentDomain]UnhandledException has happened", ex);
            }
        }

        /// <summary>
        /// Picks the resource dictionary from the UI culture name; for example, culture "fr-FR"
        /// gives Lang\fr-FR.xaml. If loading fails, the error is logged and the existing resources
        /// stay in place. On success, the existing merged dictionaries are replaced, so only the
        /// loaded language remains.
        /// </summary>
        private void LoadLanguage()
        {
            var cultureInfo = CultureInfo.CurrentUICulture;
            ResourceDictionary resource = null;
            try
            {
                resource = LoadComponent(new Uri($"Lang/{cultureInfo.Name}.xaml", UriKind.Relative)) as ResourceDictionary;
            }
            catch (CultureNotFoundException ex)
            {
                LoggerHost.Current.Logger.Error("Fai to LoadLanguage", ex);
                //ignore
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error("Fai to LoadLanguage", ex);
            }
            if (resource != null)
            {
                if (Resources.MergedDictionaries.Count > 0)
                {
                    Resources.MergedDictionaries.Clear();
                }
                Resources.MergedDictionaries.Add(resource);
            }
        }
    }
}
