/*
 * Window of several monitors, bound to the MultiMonitorViewModel it receives: the monitors with
 * serial number and package version, selection, details and install. A left click anywhere in the
 * window starts dragging it, as in MainWindow.
 */
using NORSAVEX.ViewModel;
using System.Windows;
using System.Windows.Input;

namespace NORSAVEX
{
    public partial class MultiMonitorMainWindow : Window
    {
        public MultiMonitorMainWindow(MultiMonitorViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
