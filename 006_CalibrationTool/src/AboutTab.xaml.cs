/*
 * Shows firmware version, application version and logging state, read from a shared settings
 * object, and opens the user manual PDF and the data log folder. The control is its own binding
 * source, so property-changed events make the bound view re-read values through the getters, which
 * query the settings object on each read.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Calibration_Lib;
using System.Diagnostics;

namespace CalibrationTool
{
    public partial class AboutTab : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Fetched once per instance; all properties below read through it.
        /// </summary>
        private ISHSetting m_dataset = (ISHSetting)Calibration_Lib.DataSetting.GetDataSetting();
        public AboutTab()
        {

            InitializeComponent();
            this.DataContext = this;
            refreshDisplay();

        }

        public void loaded(object sender, RoutedEventArgs e)
        {
            // Notifies again on load, so values set after construction still show.
            refreshDisplay();

        }

        private void um_Click(object sender, RoutedEventArgs e)
        {
            // Any failure to start the PDF, such as a missing file or no viewer, shows the path.
            string path = Utility.installDir() + @"\VL53L5_ISH_CalibrationTool_UM.pdf";
            try
            {
                Process.Start(path);
            }
            catch
            {
                MessageBox.Show("can not open " + path);
            }


        }

        private void log_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // DataPath is joined without a separator, so it must end with one.
                Process.Start("explorer.exe", m_dataset.DataPath + "DataLog");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public string FwVersion { get { return m_dataset.FwVersion; } }
        public string AppVersion { get { return m_dataset.AppVersion; } }

        public bool LogEnable { get { return m_dataset.LogEnable; } }

        private void refreshDisplay()
        {
            OnPropertyChanged("FwVersion");
            OnPropertyChanged("AppVersion");
            OnPropertyChanged("LogEnable");
        }
    }
}
