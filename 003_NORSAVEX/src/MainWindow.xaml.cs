/*
 * Progress window whose bindings come from the MainWindowViewModel it receives. A left click
 * anywhere in the window starts dragging it.
 */
using NORSAVEX.Model;
using NORSAVEX.ViewModel;
using System.Windows;
using System.Windows.Input;

namespace NORSAVEX
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(MainWindowViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        /// <summary>
        /// Resizing is turned off during the drag so rows and columns keep their size. DragMove
        /// blocks until the button is released, so the old mode is restored after the drag ends.
        /// The Pressed check also matters because DragMove throws when the left button is not down.
        /// </summary>
        void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                //before dragmove function, disable windonw resizemode(fixed all row&column can't change)
                var mode = ResizeMode;
                ResizeMode = ResizeMode.NoResize;
                UpdateLayout();
                DragMove();
                ResizeMode = mode;
                UpdateLayout();
            }
        }
    }
}
