/*
 * Hosts the calibration window. The constructor installs a dispatcher-wide exception handler,
 * builds the XAML, gets a RangeFinder from RangeFinder.GetRangeFinder and calls run on it. When
 * the window closes, WindowClosing calls close on that same instance.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Calibration_Lib;
using System.ComponentModel;
using System.Windows.Threading;


namespace CalibrationTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        RangeFinder m_rangeFinder = null;

        /// <summary>
        /// Shows any exception that escapes dispatcher work as a message box, so the window stays
        /// open instead of the application ending.
        /// </summary>
        void Application_ExceptionHandler(object sender,
    System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message);
            //prevent the error from terminating the app
            e.Handled = true;
        }

        public MainWindow()
        {
            Application.Current.DispatcherUnhandledException +=
                       new DispatcherUnhandledExceptionEventHandler(
                           Application_ExceptionHandler);
            InitializeComponent();
            // The instance kept here is the one WindowClosing later closes, so it must be set
            // before the window can close.
            m_rangeFinder = RangeFinder.GetRangeFinder();
            m_rangeFinder.run();
        }

        /// <summary>
        /// Any exception from close is swallowed, and e.Cancel is never set, so the window always
        /// finishes closing.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            try
            {
                m_rangeFinder.close();
            }
            catch (Exception EX)
            {
            }
        }
    }
}
