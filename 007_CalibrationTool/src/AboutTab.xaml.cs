/*
 * Exposes firmware version, application version and the log-enable flag from the shared setting
 * object as bindable properties, with the control as its own data context. Reloading re-raises
 * change notifications, and two button handlers launch the manual PDF and the data log folder,
 * showing a message box if the launch throws.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace CalibrationTool
{
    public partial class AboutTab : UserControl, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged = null;
        void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        private Calibration_Lib.ISHSetting m_dataset = null;

        public AboutTab()
        {
            // Must run before the DataContext assignment and the first refresh, since every
            // property getter dereferences m_dataset.
            m_dataset = Calibration_Lib.DataSetting.GetDataSetting();
            InitializeComponent();
            this.DataContext = this;
            refreshDisplay();
        }

        public void loaded(object sender, RoutedEventArgs e)
        {
            refreshDisplay();
        }

        private void um_Click(object sender, RoutedEventArgs e)
        {
            string doc = Calibration_Lib.Utility.installDir()+ "\\VL53L5_ISH_CalibrationTool_UM.pdf";
            try
            {
                // Starting a file path this way opens it with the program associated with .pdf, so
                // a missing file or no viewer ends in the catch.
                Process.Start(doc);
            }
            catch
            {
                MessageBox.Show("can not open "+ doc);
            }
        }

        private void log_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // DataPath is joined without a separator, so it must end with one for "DataLog" to
                // open as a subfolder.
                Process.Start("explorer.exe", m_dataset.DataPath+"DataLog");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public string FwVersion
        {
            get { return m_dataset.FwVersion; }
        }

        public string AppVersion
        {
            get { return m_dataset.AppVersion; }
        }


        public bool LogEnable
        {
            get { return m_dataset.LogEnable; }
        }
        
        private void refreshDisplay()
        {
            OnPropertyChanged("FwVersion");
            OnPropertyChanged("LogEnable");
        }
    }
}
