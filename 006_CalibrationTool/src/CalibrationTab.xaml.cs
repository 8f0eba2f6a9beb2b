/*
 * Drives a calibration panel in which each of seven buttons runs one calibration command through
 * the shared ISHSetting object, records a pass flag and a result string, and then rewrites an
 * overall PASS or FAIL result file from all seven flags. SetCalStatus is the one place that sets
 * button enablement, status text and colours, pauses or resumes the RangeFinder, and then raises
 * PropertyChanged for every bound name so the XAML bindings refresh. Every step handler follows
 * the same order: clear its outputs, call RunCommand, read distance and signal rate from the
 * dataset on success, enter CalOffsetDone, decode the return code, then write the result file. The
 * All button runs the seven handlers in sequence. Live ranging data arrives separately through the
 * displayData callback registered with the RangeFinder.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using System.ComponentModel;
using Calibration_Lib;

namespace CalibrationTool
{
    /// <summary>
    /// Interaction logic for CalibrationTab.xaml
    /// </summary>
    public partial class CalibrationTab : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Binds the panel to itself, copies the stored settings from the data setting into local
        /// fields, and hooks displayData into the RangeFinder. SetCalStatus(Initial) must come last
        /// because it calls resume on m_RangeFinder, which is only assigned just above it. It also
        /// sets every pass flag to true and clears every result string.
        /// </summary>
        public CalibrationTab()
        {
            InitializeComponent();
            // Bindings in the XAML such as {Binding CalResult} name no source of their own, so
            // they resolve against this control's public properties.
            DataContext = this;

            // The explicit cast throws InvalidCastException if the setting object is not an
            // ISHSetting, so construction stops there instead of going on with a wrong type.
            m_dataset = (ISHSetting)DataSetting.GetDataSetting();

            // These local copies back the public properties, whose setters write changes back to
            // m_dataset; the two stay in step only while changes go through those setters.
            m_offsetheight = m_dataset.OffsetHeight;
            m_Offset_Reflectence = m_dataset.Offset_Reflectence;

            m_writetoiss = m_dataset.WriteToISS;
            m_logEnable = m_dataset.LogEnable;
            // This replaces the 4.65f field default, so the threshold quoted in the xTalk status
            // text is the one held by the dataset.
            m_xTalkThreshold = m_dataset.xTalkThreshold;

            m_RangeFinder = RangeFinder.GetRangeFinder();
            // After this call, displayData is invoked with the command type of each notification.
            m_RangeFinder.RegisterDelegates(displayData, null);

            SetCalStatus(CalState.Initial);

        }

        /// <summary>
        /// Receives RangeFinder notifications and handles only CMD_RANGING. For that
        /// type it copies the latest status, distance, signal rate and ambient rate from the
        /// dataset into fields, and refreshRangingData raises change notifications for those four
        /// properties. All other command types are ignored.
        /// </summary>
        private void displayData(DataSetting.CMD_TYPE cmd_type)
        {
            if (cmd_type == DataSetting.CMD_TYPE.CMD_RANGING)
            {
                // The values are read from the dataset rather than passed in, so they are whatever
                // the dataset holds when the callback runs.
                m_Status = m_dataset.RangingStatus;
                m_Distance = m_dataset.RangingDistance;
                m_SignalRate = m_dataset.RangingSignalRate;
                m_AmbientRate = m_dataset.RangingAmbientRate;

                refreshRangingData();
            }
        }
        
        /// <summary>
        /// Phases of the panel. The step handlers move the panel between Initial, CalOffsetSel and
        /// CalOffsetDone. For CalxTalkDone, SetCalStatus builds the pass or fail status text.
        /// </summary>
        enum CalState
        {
            Initial,
            CalOffsetSel,
            CalOffsetDone,
            CalxTalkSel,
            CalxTalkDone,
        }

        /// <summary>
        /// Applies the UI state for a phase by assigning backing fields directly, then stores the
        /// phase and calls refreshDisplay so every bound property is re-read. Because the public
        /// setters are empty, this method and the click handlers are the only code that changes the
        /// enabled flags and result strings.
        /// </summary>
        private void SetCalStatus(CalState status)
        {
            switch (status)
            {
                // Full reset: all step buttons enabled, all seven pass flags back to true, all
                // result strings empty and ranging resumed. This is the only branch that calls
                // resume, so after any step ranging stays paused until the panel returns here.
                case CalState.Initial:
                    m_BtnCalOffsetEnabled = true;
                    m_BtnNVMRefSpadEnabled = true;
                    m_BtnNVM16OffSetEnabled = true;
                    m_BtnRefSpadEnabled = true;
                    m_BtnXtalk16Enabled = true;
                    m_BtnXtalk64Enabled = true;
                    m_BtnCalOffset16Enabled = true;
                    m_BtnCalOffset64Enabled = true;
                    m_BtnAllsetEnabled = true;

                    m_BtnCalxTalkEnabled = true;
                    m_BtnResetEnabled = false;
                    m_RangingEnable = false;

                    m_CalStatusInfo = "Please ensure there is no target below 80cm and then start xTalk calibration";

                    // Pass flags start true so that a step not yet run does not turn the overall
                    // result into FAIL. For example, if only Ref SPAD is run and it passes, all
                    // seven flags are true and PASS is written.
                    m_funcstatus = true ;
                    m_funcstatus1 = true ;
                    m_funcstatus2 = true ;
                    m_funcstatus3 = true ;
                    m_funcstatus4 = true ;
                    m_funcstatus5 = true ;
                    m_funcstatus6 = true ;
                    m_CalResult = "";
                    m_CalResult1 = "";
                    m_CalResult2 = "";
                    m_CalResult3 = "";
                    m_CalResult4 = "";
                    m_CalResult5 = "";
                    m_CalResult6 = "";

                    m_OffsetInnerVal = "";
                    m_OffsetOuterVal = "";
                    m_xTalkCalResult = "";

                    m_CalResultColour = m_stNullBrush;
                    m_bCalPass = false;

                    m_RangeFinder.resume();
                    break;

                // Entered just before a command runs. refreshDisplay is called here as well as at
                // the end of the method, and the RangeFinder is paused before the handler issues
                // its command.
                case CalState.CalOffsetSel:
                    refreshDisplay();
                    m_BtnNVMRefSpadEnabled = true;
                    m_BtnNVM16OffSetEnabled = true;
                    m_BtnRefSpadEnabled = true;
                    m_BtnXtalk16Enabled = true;
                    m_BtnXtalk64Enabled = true;
                    m_BtnCalOffset16Enabled = true;
                    m_BtnCalOffset64Enabled = true;
                    m_BtnAllsetEnabled = true;

                    m_BtnCalOffsetEnabled = false;
                    m_BtnCalOffsetEnabled1 = false;

                    m_BtnResetEnabled = false;
                    m_RangingEnable = false;

                    m_RangeFinder.pause();
                   
                    break;

                // Entered after each command returns. Buttons are enabled again but ranging is not
                // resumed. The result strings the handler set before this call become visible
                // through refreshDisplay.
                case CalState.CalOffsetDone:
                    m_BtnCalOffsetEnabled = true;
                    m_BtnNVMRefSpadEnabled = true;
                    m_BtnNVM16OffSetEnabled = true;
                    m_BtnRefSpadEnabled = true;
                    m_BtnXtalk16Enabled = true;
                    m_BtnXtalk64Enabled = true;
                    m_BtnCalOffset16Enabled = true;
                    m_BtnCalOffset64Enabled = true;
                    m_BtnAllsetEnabled = true;

                    m_BtnResetEnabled = false;
                    m_CalStatusInfo = "Offset calibration done!!!";

                    refreshDisplay();
                    break;

                case CalState.CalxTalkSel:
                    m_BtnCalxTalkEnabled = false;

                    m_BtnResetEnabled = false;
                    break;

                // The result text depends on m_bCalPass, which holds the outcome of the most
                // recent step that set it. With a threshold of 4.65 the pass text reads "xTalk <=
                // 4.65K". The PDT line is added only when WriteToISS is on.
                case CalState.CalxTalkDone:
                    m_BtnResetEnabled = false;

                    m_BtnCalOffsetEnabled = true;
                    m_BtnRefSpadEnabled = true;

                    m_BtnCalOffsetEnabled1 = true;

                    if (m_bCalPass)
                    {
                        m_CalStatusInfo = "xTalk calibration done!!!\r\nxTalk <= " + m_xTalkThreshold.ToString() + "K\r\n";
                        if(m_writetoiss)m_CalStatusInfo += "Calibration data saved to PDT\r\n";
                        m_CalStatusInfo += "Cover window validation pass!!!\r\nPlease place 5% chart at recommended distance and start offset calibration";
                        m_CalResult = "PASS";
                        m_CalResultColour = m_stGreenBrush;
                    }
                    else
                    {
                        m_CalStatusInfo = "xTalk calibration failed!!!\r\nxTalk > " + m_xTalkThreshold.ToString() + "K\r\n";
                        if (m_writetoiss) m_CalStatusInfo += "Calibration data is not saved to PDT\r\n";
                        m_CalResult = "FAIL";
                        m_CalResultColour = m_stRedBrush;
                    }
                    break;
            }
            // The phase is stored after the switch, so BtnReset_Click sees the new phase.
            // refreshDisplay then publishes all field changes in one pass.
            m_CalStatus = status;
            refreshDisplay();
        }

        /// <summary>
        /// Registered as bubbling routed events owned by CalibrationTab, so an ancestor element can
        /// attach handlers through these identifiers.
        /// </summary>
        public static readonly RoutedEvent OffsetCaliClickEvent = EventManager.RegisterRoutedEvent(
                        "OffsetCaliClickEvent", RoutingStrategy.Bubble,
                         typeof(RoutedEventHandler), typeof(CalibrationTab));

        public static readonly RoutedEvent XtalkCaliClickEvent = EventManager.RegisterRoutedEvent(
                "XtalkCaliClickEvent", RoutingStrategy.Bubble,
                 typeof(RoutedEventHandler), typeof(CalibrationTab));


        /// <summary>
        /// The setter ignores an unchanged value; otherwise it stores the new height locally and in
        /// the dataset, then raises a change notification.
        /// </summary>
        public uint Offset_Height
        {
            get { return m_offsetheight; }
            set
            {
                if (m_offsetheight == value)
                    return;

                m_offsetheight = value;
                m_dataset.OffsetHeight = value;
                RaisePropertyChanged("Offset_Height");
            }

        }

        /// <summary>
        /// Bound to the Write to ISS check box. A change is written through to the dataset. The
        /// flag also decides whether the xTalk status text mentions saving to PDT.
        /// </summary>
        public bool WriteToISS
        {
            get { return m_writetoiss; }
            set
            {
                if (m_writetoiss == value)
                    return;

                m_writetoiss = value;
                m_dataset.WriteToISS = value;
                RaisePropertyChanged("WriteToISS");
            }

        }
        /// <summary>
        /// Writes through to the dataset but raises no notification itself; the LogEnable name is
        /// announced only by refreshDisplay.
        /// </summary>
        public bool LogEnable
        {
            get { return m_logEnable; }
            set
            {
                if (m_logEnable == value)
                    return;

                m_logEnable = value;
                m_dataset.LogEnable = value;
            }

        }

        /// <summary>
        /// Like LogEnable: the value is written through to the dataset without a change
        /// notification.
        /// </summary>
        public uint Offset_Reflectence
        {
            get { return m_Offset_Reflectence; }
            set
            {
                if (m_Offset_Reflectence == value)
                    return;

                m_Offset_Reflectence = value;
                m_dataset.Offset_Reflectence = value;
                
            }

        }
        /// <summary>
        /// The text fields behind OffsetInnerVal, OffsetOuterVal and XTalkCalResult are only reset
        /// to empty by SetCalStatus(Initial). Their setters discard the value.
        /// </summary>
        public string OffsetInnerVal
        {
            get { return m_OffsetInnerVal; }
            set
            {
            }

        }

        public string OffsetOuterVal
        {
            get { return m_OffsetOuterVal; }
            set
            {
            }

        }
        public string XTalkCalResult
        {
            get { return m_xTalkCalResult; }
            set
            {
            }

        }

        /// <summary>
        /// Raises PropertyChanged for every name the panel may bind, so WPF re-reads all of them
        /// after SetCalStatus changes fields. A name that nothing is bound to is ignored by the
        /// binding engine, so the list can be longer than the XAML needs.
        /// </summary>
        private void refreshDisplay()
        {
            OnPropertyChanged("Offset_Height");
            OnPropertyChanged("WriteToISS");

            OnPropertyChanged("BtnCalOffsetEnabled");
            OnPropertyChanged("BtnNVMRefSpadEnabled");
            OnPropertyChanged("BtnNVM16OffSetEnabled");
            OnPropertyChanged("BtnRefSpadEnabled");
            OnPropertyChanged("BtnXtalk16Enabled");
            OnPropertyChanged("BtnXtalk64Enabled");
            OnPropertyChanged("BtnCalOffset16Enabled");
            OnPropertyChanged("BtnCalOffset64Enabled");
            OnPropertyChanged("BtnAllsetEnabled");
            OnPropertyChanged("BtnCalOffsetEnabled1");
            OnPropertyChanged("BtnCalxTalkEnabled");
            OnPropertyChanged("BtnResetEnabled");

            OnPropertyChanged("OffsetInnerVal");

            OnPropertyChanged("OffsetOuterVal");
            OnPropertyChanged("XTalkCalResult");

            OnPropertyChanged("CalResultColour");
            OnPropertyChanged("CalResult");
            OnPropertyChanged("CalResult1");
            OnPropertyChanged("CalResult2");
            OnPropertyChanged("CalResult3");
            OnPropertyChanged("CalResult4");
            OnPropertyChanged("CalResult5");
            OnPropertyChanged("CalResult6");
            OnPropertyChanged("CalResult6");
            OnPropertyChanged("Distance1");
            OnPropertyChanged("Distance2");
            OnPropertyChanged("Distance3");
            OnPropertyChanged("Distance4");
            OnPropertyChanged("Distance5");
            OnPropertyChanged("SignalRate1");
            OnPropertyChanged("SignalRate2");
            OnPropertyChanged("SignalRate3");
            OnPropertyChanged("SignalRate4");
            OnPropertyChanged("SignalRate5");
            OnPropertyChanged("CalStatusInfo");
            OnPropertyChanged("Xtalk_Reflectence");
            OnPropertyChanged("LogEnable");
            OnPropertyChanged("RangingEnable");
        }

        /// <summary>
        /// Notifies only the four live ranging values, so each ranging callback re-reads these
        /// instead of the whole list in refreshDisplay.
        /// </summary>
        private void refreshRangingData()
        {
            OnPropertyChanged("Status");
            OnPropertyChanged("Distance");
            OnPropertyChanged("SignalRate");
            OnPropertyChanged("AmbientRate");
        }

        #region properties

        #region property value and variable
        
        /// <summary>
        /// Brushes for the overall result colour. CalResultColour returns whichever one
        /// m_CalResultColour holds.
        /// </summary>
        static SolidColorBrush m_stGreenBrush = new SolidColorBrush(Color.FromArgb(0xff, 0x00, 0x94, 0x80));
        static SolidColorBrush m_stRedBrush = new SolidColorBrush(Color.FromArgb(0xff, 0xbc, 0x00, 0x00));
        static SolidColorBrush m_stNullBrush = new SolidColorBrush(Color.FromArgb(0xff, 0x00, 0x94, 0x80));

        private uint m_offsetheight = 0;

        private uint m_Offset_Reflectence = 0;
        private bool m_writetoiss = false;
        private bool m_logEnable = false;
        /// <summary>
        /// Default only; the constructor overwrites it with the dataset's value.
        /// </summary>
        private float m_xTalkThreshold = 4.65f;

        /// <summary>
        /// Backing flags for the buttons' IsEnabled bindings. They start false and are first set by
        /// SetCalStatus(Initial) in the constructor.
        /// </summary>
        private bool m_BtnCalOffsetEnabled = false;
        private bool m_BtnNVMRefSpadEnabled = false;
        private bool m_BtnNVM16OffSetEnabled = false;
        private bool m_BtnRefSpadEnabled = false;
        private bool m_BtnXtalk16Enabled = false;
        private bool m_BtnXtalk64Enabled = false;
        private bool m_BtnCalOffset16Enabled = false;
        private bool m_BtnCalOffset64Enabled = false;
        private bool m_BtnAllsetEnabled = false;
        private bool m_BtnCalOffsetEnabled1 = false;
        private bool m_BtnCalxTalkEnabled = false;
        private bool m_BtnResetEnabled = false;
        private string m_OffsetInnerVal = "";

        private string m_OffsetOuterVal = "";

        private string m_xTalkCalResult = "";

        /// <summary>
        /// Current phase. BtnReset_Click reads it to decide whether to cancel and reset.
        /// </summary>
        private CalState m_CalStatus = CalState.Initial;

        ISHSetting m_dataset = null;
        
        private string m_CalStatusInfo = "";

        /// <summary>
        /// Result text for each row: m_CalResult is NVM Ref SPAD, 1 is NVM 16 Offset, 2 is Ref
        /// SPAD, 3 is xTalk 16, 4 is xTalk 64, 5 is Offset 16 and 6 is Offset 64. Each holds
        /// "PASS", or "FAIL, " followed by the return code.
        /// </summary>
        private string m_CalResult = "";
        private string m_CalResult1 = "";
        private string m_CalResult2 = "";
        private string m_CalResult3 = "";
        private string m_CalResult4 = "";
        private string m_CalResult5 = "";
        private string m_CalResult6 = "";
        private string m_ErrorCode = "";
        private string m_ErrorCode1 = "";
        private string m_ErrorCode2 = "";
        private string m_ErrorCode3 = "";
        private string m_ErrorCode4 = "";
        private string m_ErrorCode5 = "";
        private string m_ErrorCode6 = "";

        /// <summary>
        /// Outcome of the most recently run step, not of the whole sequence; each handler
        /// overwrites it.
        /// </summary>
        private bool m_bCalPass = false;

        private SolidColorBrush m_CalResultColour = m_stNullBrush;

        private RangeFinder m_RangeFinder;
        /// <summary>
        /// Latest ranging values, copied in by displayData.
        /// </summary>
        private int m_Status = 0;
        private int m_Distance = 0;
        private float m_SignalRate = 0;
        /// <summary>
        /// Per-step pass flags numbered like the m_CalResult fields, from m_funcstatus for NVM Ref
        /// SPAD to m_funcstatus6 for Offset 64. The overall result file is PASS only when all seven
        /// are true.
        /// </summary>
        private bool m_funcstatus = true;
        private bool m_funcstatus1 = true;
        private bool m_funcstatus2 = true;
        private bool m_funcstatus3 = true;
        private bool m_funcstatus4 = true;
        private bool m_funcstatus5 = true;
        private bool m_funcstatus6 = true ;
        /// <summary>
        /// Measurements read back from the dataset after a successful step. The numbering is
        /// shifted against the result rows: Distance1 belongs to NVM 16 Offset, 2 to xTalk 16, 3 to
        /// xTalk 64, 4 to Offset 16 and 5 to Offset 64. Each is reset to 0 before its step runs.
        /// </summary>
        private int m_Distance1 = 0;
        private float m_SignalRate1 = 0;
        private int m_Distance2 = 0;
        private float m_SignalRate2 = 0;
        private int m_Distance3 = 0;
        private float m_SignalRate3 = 0;
        private int m_Distance4 = 0;
        private float m_SignalRate4 = 0;
        private int m_Distance5 = 0;
        private float m_SignalRate5 = 0;
        private float m_AmbientRate = 0;
        private bool m_RangingEnable = false;
        #endregion property value and variable

        #region public properties
        /// <summary>
        /// The Btn*Enabled properties have empty setters, so bindings can only read them; their
        /// state comes from SetCalStatus.
        /// </summary>
        public bool BtnCalOffsetEnabled
        {
            set
            {
            }
            get { return m_BtnCalOffsetEnabled; }
        }
        public bool BtnNVMRefSpadEnabled
        {
            set
            {
            }
            get { return m_BtnNVMRefSpadEnabled; }
        }
        public bool BtnNVM16OffSetEnabled
        {
            set
            {
            }
            get { return m_BtnNVM16OffSetEnabled; }
        }

        public bool BtnRefSpadEnabled
        {
            set
            {
            }
            get { return m_BtnRefSpadEnabled; }
        }
        public bool BtnXtalk16Enabled
        {
            set
            {
            }
            get { return m_BtnXtalk16Enabled; }
        }
        public bool BtnXtalk64Enabled
        {
            set
            {
            }
            get { return m_BtnXtalk64Enabled; }
        }
        public bool BtnCalOffset16Enabled
        {
            set
            {
            }
            get { return m_BtnCalOffset16Enabled; }
        }
        public bool BtnCalOffset64Enabled
        {
            set
            {
            }
            get { return m_BtnCalOffset64Enabled; }
        }
        public bool BtnAllsetEnabled
        {
            set
            {
            }
            get { return m_BtnAllsetEnabled; }
        }

        public bool BtnCalOffsetEnabled1
        {
            set
            {
            }
            get { return m_BtnCalOffsetEnabled1; }
        }
        public bool BtnCalxTalkEnabled
        {
            set
            {
            }
            get { return m_BtnCalxTalkEnabled; }
        }

        public bool BtnResetEnabled
        {
            set
            {
            }
            get { return m_BtnResetEnabled; }
        }
        /// <summary>
        /// Status message built by SetCalStatus, with lines separated by \r\n.
        /// </summary>
        public string CalStatusInfo
        {
            set
            {
            }
            get { return m_CalStatusInfo; }
        }
        public string CalResult
        {
            set
            {
            }
            get { return m_CalResult; }
        }

        public string CalResult1
        {
            set
            {
            }
            get { return m_CalResult1; }
        }

        public string CalResult2
        {
            set
            {
            }
            get { return m_CalResult2; }
        }

        public string CalResult3
        {
            set
            {
            }
            get { return m_CalResult3; }
        }

        public string CalResult4
        {
            set
            {
            }
            get { return m_CalResult4; }
        }

        public string CalResult5
        {
            set
            {
            }
            get { return m_CalResult5; }
        }

        public string CalResult6
        {
            set
            {
            }
            get { return m_CalResult6; }
        }

        public string ErrorCode
        {
            set
            {
            }
            get { return m_ErrorCode; }
        }

        public string ErrorCode1
        {
            set
            {
            }
            get { return m_ErrorCode1; }
        }

        public string ErrorCode2
        {
            set
            {
            }
            get { return m_ErrorCode2; }
        }

        public string ErrorCode3
        {
            set
            {
            }
            get { return m_ErrorCode3; }
        }

        public string ErrorCode4
        {
            set
            {
            }
            get { return m_ErrorCode4; }
        }

        public string ErrorCode5
        {
            set
            {
            }
            get { return m_ErrorCode5; }
        }

        public string ErrorCode6
        {
            set
            {
            }
            get { return m_ErrorCode6; }
        }

        /// <summary>
        /// Brush for the overall result. A failing step sets it to red. Only SetCalStatus(Initial),
        /// or a passing result in CalxTalkDone, sets it back.
        /// </summary>
        public SolidColorBrush CalResultColour
        {
            set
            {
            }
            get
            {
                return m_CalResultColour;
            }
        }

        public int Status
        {
            set
            {
            }
            get
            {
                return m_Status;
            }
        }

        public int Distance
        {
            set
            {
            }
            get
            {
                return m_Distance;
            }
        }
        /// <summary>
        /// Formatted with two decimals in the current culture, so 3.14159 becomes "3.14". The
        /// property has no setter, so it is read-only to bindings.
        /// </summary>
        public string SignalRate
        {
            get
            {
                return m_SignalRate.ToString("0.00");
            }
        }
        //_1
        public int Distance1
        {
            set
            {
            }
            get
            {
                return m_Distance1;
            }
        }
        /// <summary>
        /// Two-decimal text of the NVM 16 Offset signal rate; the numbered SignalRate properties
        /// below follow the shifted Distance numbering.
        /// </summary>
        public string SignalRate1
        {
            get
            {
                return m_SignalRate1.ToString("0.00");
            }
        }

        //_2
        public int Distance2
        {
            set
            {
            }
            get
            {
                return m_Distance2;
            }
        }
        public string SignalRate2
        {
            get
            {
                return m_SignalRate2.ToString("0.00");
            }
        }

        //_3
        public int Distance3
        {
            set
            {
            }
            get
            {
                return m_Distance3;
            }
        }
        public string SignalRate3
        {
            get
            {
                return m_SignalRate3.ToString("0.00");
            }
        }

        //_4
        public int Distance4
        {
            set
            {
            }
            get
            {
                return m_Distance4;
            }
        }
        public string SignalRate4
        {
            get
            {
                return m_SignalRate4.ToString("0.00");
            }
        }

        //_5
        public int Distance5
        {
            set
            {
            }
            get
            {
                return m_Distance5;
            }
        }
        public string SignalRate5
        {
            get
            {
                return m_SignalRate5.ToString("0.00");
            }
        }

        /// <summary>
        /// Read-only view of the pass flag for the NVM Ref SPAD step. funcStatus1 to funcStatus6
        /// follow the numbering of the m_funcstatus fields.
        /// </summary>
        public bool funcStatus
        {
            set
            {
            }
            get
            {
                return m_funcstatus;
            }
        }

        public bool funcStatus1
        {
            set
            {
            }
            get
            {
                return m_funcstatus1;
            }
        }

        public bool funcStatus2
        {
            set
            {
            }
            get
            {
                return m_funcstatus2;
            }
        }

        public bool funcStatus3
        {
            set
            {
            }
            get
            {
                return m_funcstatus3;
            }
        }

        public bool funcStatus4
        {
            set
            {
            }
            get
            {
                return m_funcstatus4;
            }
        }

        public bool funcStatus5
        {
            set
            {
            }
            get
            {
                return m_funcstatus5;
            }
        }

        public bool funcStatus6
        {
            set
            {
            }
            get
            {
                return m_funcstatus6;
            }
        }

        /// <summary>
        /// Two-decimal text of the ambient rate last copied by displayData.
        /// </summary>
        public string AmbientRate
        {
            get
            {
                return m_AmbientRate.ToString("0.00");
            }
        }

        /// <summary>
        /// Set true by BtnReset_Click, and false by SetCalStatus in the Initial and CalOffsetSel
        /// phases.
        /// </summary>
        public bool RangingEnable
        {
            get
            {
                return m_RangingEnable;
            }
        }

        #endregion public properties
        #endregion properties

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raises PropertyChanged with the given name when a handler is attached. The property
        /// setters use it; refreshDisplay uses the equivalent OnPropertyChanged.
        /// </summary>
        private void RaisePropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion


        /// <summary>
        /// Decodes a non-zero return code into a message string. The top byte (ret &gt;&gt; 24)
        /// selects the failing operation, and the low byte is that operation's detail code. For
        /// example, 0x03000005 gives 3 and 5, producing "[ISHDataExchange] Offset error code=5".
        /// For a negative code the arithmetic shift leaves a negative top byte, so it falls to
        /// default: -66 gives "return code=-66".
        /// </summary>
        private void MessageShow(int ret)
        {
            if (ret == 0)
                return;
            string output = "";
            switch (ret >> 24)
            {
                case 1:
                    output = "[ISHGetCalibration] error code="+(ret & 0xFF).ToString();
                    break;
                case 2:
                    output = "Status = -1";
                    break;
                case 3:
                    output = "[ISHDataExchange] Offset error code="+ (ret & 0xFF).ToString();
                    break;
                case 4:
                    output = "[ISHDataExchange] xTalk PerformRefSpadManagement error code="+ (ret & 0xFF).ToString();
                    break;
                case 5:
                    output = "[ISHDataExchange] Can not get uDriver version error code="+ (ret & 0xFF).ToString();
                    break;
                case 6:
                    output = "[ISHGetCalibration2] Reset Command error code="+ (ret & 0xFF).ToString();
                    break;
                case 7:
                    output = "[ISHSetCalibration] error code="+ (ret & 0xFF).ToString();
                    break;
                case 8:
                    output = "[ISHGetCalibration2] error code="+ (ret & 0xFF).ToString();
                    break;
                // Version-mismatch code, whose low three bytes carry the current major, minor and
                // build. For 0x09020301 the major is 1, minor 3 and build 2, giving "1.3.2". The
                // expected version is the application version with minor raised by one and build
                // shown as 0.
                case 9:
                    {
                        int Expected_major = m_dataset.APP_Version_Num.major;
                        int Expected_minor = m_dataset.APP_Version_Num.minor + 1;
                        int Expected_build = m_dataset.APP_Version_Num.build;
                        int Current_major = (ret & 0xFF);
                        int Current_minor = (ret >> 8 & 0xFF);
                        int Current_build = (ret >> 16 & 0xFF);
                        output = "Current uDriver version is " + Current_major + "." + Current_minor + "." + Current_build +
                             ", expect version >= " + Expected_major + "." + Expected_minor + ".0";
                        break;
                    }
                default:
                    output = "return code="+ret;
                    break;
            }
        }

        /// <summary>
        /// Runs the NVM reference SPAD step, the first of the seven. Pass or fail comes from
        /// RunCommand's return code alone. The result string and pass flag are set before
        /// SetCalStatus(CalOffsetDone), so its refreshDisplay shows them, while the result box
        /// background is coloured directly. Finally the overall result file is rewritten from all
        /// seven flags.
        /// </summary>
        private void NvmRefSpad_Click(object sender, RoutedEventArgs e)
        {
            int ret = 0;

            m_bCalPass = false;
            m_CalResult = string.Empty;
            LabelCalResult .Text = "";

            // Must come before RunCommand so the RangeFinder is paused while the command runs.
            SetCalStatus(CalState.CalOffsetSel);
            ret = m_dataset.RunCommand(DataSetting.CMD_TYPE.CMD_NVM_REFSPAD);
            m_CalResult = "";
           
            if (ret == 0)
            {
                m_bCalPass = true;
                m_CalResult = "PASS";
                m_funcstatus = true;
                LabelCalResult.Background = new SolidColorBrush(Colors.LightCyan);
                
            }
            else
            {
                m_bCalPass = false;
                m_CalResult = "FAIL, " + ret.ToString();
                m_CalResultColour = m_stRedBrush;
                m_funcstatus = false;
                LabelCalResult.Background = new SolidColorBrush(Colors.Red);
               
            }

            SetCalStatus(CalState.CalOffsetDone);
            MessageShow(ret);
            // Overall verdict: PASS only if every step's flag is true. Flags of steps not run
            // since the last reset are still true.
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }

           }

        /// <summary>
        /// Last overall verdict, shared by all handlers and overwritten by each of them.
        /// </summary>
        string finalres = "";
        /// <summary>
        /// Runs the NVM 16 offset step. On success the dataset's DistanceL5 and SignalRateL5 are
        /// copied into Distance1 and SignalRate1. On failure the output file and data log are
        /// closed before the state change.
        /// </summary>
        private void NVM16OffSet_Click(object sender, RoutedEventArgs e)
        {
            int ret = 0;

            m_bCalPass = false;
            m_CalResult1 = string.Empty;
            m_Distance1 = 0;
            m_SignalRate1 = 0;

            SetCalStatus(CalState.CalOffsetSel);
            ret = m_dataset.RunCommand(DataSetting.CMD_TYPE.CMD_NVM16_OFFSET);
            
            if (ret == 0)
            {
                m_bCalPass = true;
                m_Distance1 = m_dataset.DistanceL5;
                m_SignalRate1 = m_dataset.SignalRateL5;
                m_funcstatus1 = true;
                m_CalResult1 = "PASS";
                LabelCalResult1.Background = new SolidColorBrush(Colors.LightCyan);
            }
            else
            {
                m_bCalPass = false;
                m_CalResult1 = "FAIL, " + ret.ToString();
                m_CalResultColour = m_stRedBrush;
                LabelCalResult1.Background = new SolidColorBrush(Colors.Red);
                m_funcstatus1 = false;
               
                m_dataset.CloseOutputFile(false); ;
                m_dataset.CloseDataLog();
            }

            SetCalStatus(CalState.CalOffsetDone);
            MessageShow(ret);
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
        }
        /// <summary>
        /// Runs the reference SPAD step. Only the return code decides pass or fail, and no distance
        /// is read.
        /// </summary>
        private void RefSpad_Click(object sender, RoutedEventArgs e)
        {
            int ret = 0;

            m_CalResult2 = string.Empty;
            LabelCalResult2.Text = string.Empty;
            SetCalStatus(CalState.CalOffsetSel);
            ret = m_dataset.RunCommand(DataSetting.CMD_TYPE.CMD_REFSPAD_CAL);
                       
            if (ret == 0)
            {
                m_bCalPass = true;
                m_CalResult2 = "PASS";
                LabelCalResult2.Background = new SolidColorBrush(Colors.LightCyan);
                m_funcstatus2 = true;
            }
            else
            {
                m_bCalPass = false;
                m_CalResult2 = "FAIL, " + ret.ToString();
                LabelCalResult2.Background = new SolidColorBrush(Colors.Red);
                m_CalResultColour = m_stRedBrush;
                m_dataset.CloseOutputFile(false);;
                m_dataset.CloseDataLog();
                m_funcstatus2 = false;
                
            }

            SetCalStatus(CalState.CalOffsetDone);
            MessageShow(ret);
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
        }

        /// <summary>
        /// Runs the 16 crosstalk step. Its measurements go to Distance2 and SignalRate2, while its
        /// result goes to CalResult3 and m_funcstatus3.
        /// </summary>
        private void Xtalk16Cal_Click(object sender, RoutedEventArgs e)
        {
            int ret = 0;
            m_CalResult3 = string.Empty;
            m_Distance2 = 0;
            m_SignalRate2 = 0;

            SetCalStatus(CalState.CalOffsetSel);
            ret = m_dataset.RunCommand(DataSetting.CMD_TYPE.CMD_XTALK16_CAL);
            
            if (ret == 0)
            {
                m_bCalPass = true;
                m_Distance2 = m_dataset.DistanceL5;
                m_SignalRate2 = m_dataset.SignalRateL5;
                m_CalResult3 = "PASS";
                m_funcstatus3 = true;
                LabelCalResult3.Background = new SolidColorBrush(Colors.LightCyan);
            }
            else
            {
                m_bCalPass = false;
                m_CalResult3 = "FAIL, " + ret.ToString();
                LabelCalResult3.Background = new SolidColorBrush(Colors.Red);
                m_CalResultColour = m_stRedBrush;
                m_funcstatus3 = false;
                m_dataset.CloseOutputFile(false);;
                m_dataset.CloseDataLog();
            }

            SetCalStatus(CalState.CalOffsetDone);
            MessageShow(ret);
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
        }

        /// <summary>
        /// Runs the 64 crosstalk step, the only one with a second check: an accepted return code is
        /// not enough, because the measured signal rate must also be at or below the dataset's
        /// XtalkThreshold.
        /// </summary>
        private void Xtalk64Cal_Click(object sender, RoutedEventArgs e)
        {
            int ret = 0;

            m_CalResult4 = string.Empty;
            LabelCalResult4.Text = "";
            m_Distance3 = 0;
            m_SignalRate3 = 0;
            
            SetCalStatus(CalState.CalOffsetSel);
            ret = m_dataset.RunCommand(DataSetting.CMD_TYPE.CMD_XTALK64_CAL);
                   

            // Return codes 0 and -0x42 both lead to reading the measurement. With a threshold of
            // 4.65, a signal rate of 3.20 passes. A rate of 5.00 fails and shows "FAIL, 0",
            // because the text uses the return code rather than the rate.
            if (ret == 0 || ret == -0x42)
            {
                m_Distance3 = m_dataset.DistanceL5;
                m_SignalRate3 = m_dataset.SignalRateL5;
                // Set true first and lowered only in the threshold-failure branch below.
                m_funcstatus4 = true;
                if (m_SignalRate3 <= m_dataset.xTalkThreshold)
                {
                    m_bCalPass = true;
                    m_funcstatus4 = true;
                    m_CalResult4 = "PASS";
                    LabelCalResult4.Background = new SolidColorBrush(Colors.LightCyan);
                }
                else
                {
                    m_bCalPass = false;
                    m_CalResult4 = "FAIL, " + ret.ToString();
                    LabelCalResult4.Background = new SolidColorBrush(Colors.Red);
                    m_CalResultColour = m_stRedBrush;
                    m_funcstatus4 = false;
                    m_dataset.CloseOutputFile(false);;
                    m_dataset.CloseDataLog();

                }
            }
            else
            {
                m_bCalPass = false;
                m_CalResult4 = "FAIL, " + ret.ToString();
                LabelCalResult4.Background = new SolidColorBrush(Colors.Red);
                m_CalResultColour = m_stRedBrush;
                m_funcstatus4 = false;
                m_dataset.CloseOutputFile(false);;
                m_dataset.CloseDataLog();
                
            }
            
            SetCalStatus(CalState.CalOffsetDone);
            MessageShow(ret);

            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
        }

        /// <summary>
        /// Runs the 16 offset step. Its measurements go to Distance4 and SignalRate4, and its
        /// result goes to CalResult5 and m_funcstatus5.
        /// </summary>
        private void Offset16Cal_Click(object sender, RoutedEventArgs e)
        {
            int ret = 0;
            m_CalResult5 = string.Empty;
            m_CalResult5 = " ";
            LabelCalResult5.Text = "";
            m_Distance4 = 0;
            m_SignalRate4 = 0;

            SetCalStatus(CalState.CalOffsetSel);
            ret = m_dataset.RunCommand(DataSetting.CMD_TYPE.CMD_OFFSET16_CAL);
                            
            if (ret == 0)
            {
                m_bCalPass = true;
                m_Distance4 = m_dataset.DistanceL5;
                m_SignalRate4 = m_dataset.SignalRateL5;
                m_CalResult5 = "PASS";
                m_funcstatus5 = true;
                LabelCalResult5.Background = new SolidColorBrush(Colors.LightCyan);
            }
            else
            {
                m_bCalPass = false;
                m_CalResult5 = "FAIL, " + ret.ToString();
                LabelCalResult5.Background = new SolidColorBrush(Colors.Red);
                m_CalResultColour = m_stRedBrush;
                m_funcstatus5 = false;
                m_dataset.CloseOutputFile(false);;
                m_dataset.CloseDataLog();
            }
            
            SetCalStatus(CalState.CalOffsetDone);
            MessageShow(ret);
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
        }

        /// <summary>
        /// Runs the 64 offset step, the last in the All sequence. Its measurements go to Distance5
        /// and SignalRate5, and its result goes to CalResult6 and m_funcstatus6.
        /// </summary>
        private void Offset64Cal_Click(object sender, RoutedEventArgs e)
        {
            int ret = 0;

            m_CalResult6 = string.Empty;
            LabelCalResult6.Text = "";
            m_Distance5 = 0;
            m_SignalRate5 = 0;

            SetCalStatus(CalState.CalOffsetSel);
            ret = m_dataset.RunCommand(DataSetting.CMD_TYPE.CMD_OFFSET64_CAL);
              
            if (ret == 0)
            {
                m_bCalPass = true;
                m_Distance5 = m_dataset.DistanceL5;
                m_SignalRate5 = m_dataset.SignalRateL5;
                m_CalResult6 = "PASS";
                m_funcstatus6 = true;
                m_CalResult6 = "PASS";
                LabelCalResult6.Background = new SolidColorBrush(Colors.LightCyan);
            }
            else
            {
                m_bCalPass = false;
                m_CalResult6 = "FAIL, " + ret.ToString();
                LabelCalResult6.Background = new SolidColorBrush(Colors.Red);
                m_CalResultColour = m_stRedBrush;
                m_funcstatus6 = false;
                m_dataset.CloseOutputFile(false);;
                m_dataset.CloseDataLog();
                
            }
            SetCalStatus(CalState.CalOffsetDone);
            MessageShow(ret);

            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
        }

        /// <summary>
        /// Runs all seven steps in a fixed order; a failing step does not stop the steps after it.
        /// Each step writes the result file itself. m_bCalPass ends up holding only the Offset 64
        /// outcome.
        /// </summary>
        private void AllCal_Click(object sender, RoutedEventArgs e)
        {
            NvmRefSpad_Click(sender,e);
            NVM16OffSet_Click(sender, e);
            RefSpad_Click(sender, e);
            Xtalk16Cal_Click(sender, e);
            Xtalk64Cal_Click(sender, e);
            Offset16Cal_Click(sender, e);
            Offset64Cal_Click(sender, e);
            // Repeats the check so the last write reflects all seven flags left by the whole
            // sequence.
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
        }

        /// <summary>
        /// Returns at once while a step is selected. From any other phase except Initial, it closes
        /// the output file and data log, sends CMD_RESET, and returns to Initial, which
        /// clears results, sets all pass flags true and resumes ranging. Whenever the first check
        /// is passed, ranging display is then enabled.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            if (m_CalStatus == CalState.CalxTalkSel || m_CalStatus == CalState.CalOffsetSel)
                return;

            if(m_CalStatus != CalState.Initial)
            {
                // The flag passed is true for every phase except CalOffsetDone, which is where
                // every step handler leaves the panel.
                m_dataset.CloseOutputFile(m_CalStatus != CalState.CalOffsetDone);
                m_dataset.CloseDataLog();
                int ret = m_dataset.RunCommand(DataSetting.CMD_TYPE.CMD_RESET);
                if (ret != 0)
                    MessageShow(ret);
                SetCalStatus(CalState.Initial);
            }
            m_RangingEnable = true;
            OnPropertyChanged("RangingEnable");
        }

        /// <summary>
        /// Equivalent to RaisePropertyChanged. It is used by refreshDisplay, refreshRangingData and
        /// BtnReset_Click.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Attached in the XAML to the TextChanged event of the NVM 16 Offset result box; its body
        /// takes no action.
        /// </summary>
        private void LabelCalResult1_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
