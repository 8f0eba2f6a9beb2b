/*
 * Base class for a Time of Flight sensor calibration tool that holds one sensor reached through
 * the Windows 7 Sensor API. The constructor chooses a data folder for the platform, registers the
 * instance as the shared static one, and opens a version file and a timestamped debug log. Init
 * enumerates sensors and subscribes to SensorEnter, and the enter handler captures the first
 * sensor that SensorIsFound accepts. The enter handler then routes that sensor's data reports to
 * SensorDataHandler. Subclasses override the virtual hooks for detection, data handling, commands
 * and result files, and the base versions mostly do nothing.
 */
using System;
using System.IO;
using System.Reflection;
using Windows7.Sensors;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

using Microsoft.Win32;

namespace Calibration_Lib
{
    public class DataSetting
    {
        /// <summary>
        /// CMD_RANGING_16 and CMD_HWCheck both have the value 14, so they compare equal, and
        /// ToString on 14 may return either name.
        /// </summary>
        public enum CMD_TYPE
        {
            CMD_OFFSET = 0xF1,
            CMD_RESET = 0x88,
            CMD_XTALK = 0xAA,
            CMD_VERSION = 1,
            CMD_NVM_REFSPAD = 2,
            CMD_NVM16_OFFSET = 3,
            CMD_REFSPAD_CAL = 8,
            CMD_XTALK64_CAL = 10,
            CMD_XTALK16_CAL = 9,
            CMD_OFFSET16_CAL = 11,
            CMD_OFFSET64_CAL = 12,
            CMD_RANGING_16 = 14,
            CMD_HWCheck = 14,
            CMD_RANGING_64 = 15,
            CMD_ChangeMode = 26,
            CMD_DFUMODE = 0xDD,   // Change the mode to DFU mode
            CMD_INVALID = 0xFF,
            CMD_FILE = 102,
            CMD_RANGING = 34,
        }

        public enum PLATFORM_TYPE
        {
            ISH = 0,
            COMBO,
            ISH_CYRALIO,
            AMD_ITE
        }

        public struct APP_Version
        {
            public int major;
            public int minor;
            public int build;
        }

        /// <summary>
        /// Set once in the constructor, where it decides which folder m_Path points to.
        /// </summary>
        protected PLATFORM_TYPE m_platform;

        /// <summary>
        /// Null until SensorEnterEventHandler accepts a sensor, and reset to null by
        /// SensorLeaveEventHandler, so SensorDetected and InitSensorAPI's early return both depend
        /// on it.
        /// </summary>
        protected Sensor STsensor;
        /// <summary>
        /// Built over the same version.txt path that the constructor then opens with
        /// FileMode.Create, which empties that file.
        /// </summary>
        protected IniFile m_iniFile;
        protected uint m_offsetHeight;              // offset calibration distance
        protected uint m_offsetReflectance;         // offset calibration reflectance
        protected float m_xtalkResult;              // xtalk result
        protected short m_inner_offset_mm = 0;
        protected short m_outer_offset_mm = 0;
        protected int m_RangeL5 = 0;
        protected float m_SignalRateL5 = 0.0f;


        /// <summary>
        /// Holds the most recently constructed instance, and GetDataSetting returns null until one
        /// exists.
        /// </summary>
        private static DataSetting m_dataSetting;

        protected FileStream m_DebugFile = null;
        protected FileStream m_DebugFilev = null;
        protected StreamWriter m_DebugStreamWriter = null;

        /// <summary>
        /// The timestamped debug log opened in the constructor, which the sensor API methods write
        /// to.
        /// </summary>
        public FileStream m_DebugFile1 = null;
        public FileStream m_DebugFile2 = null;
        public StreamWriter m_DebugStreamWriter1 = null;
        public StreamWriter m_DebugStreamWriterv = null;


        /// <summary>
        /// Set by CreateOutputFile, and cleared only when CloseOutputFile deletes the file.
        /// </summary>
        private string m_strOutputFile = null;
        protected FileStream m_OutputFile = null;
        protected StreamWriter m_OutputStreamWriter = null;

        
        protected APP_Version m_APP_Version;
        protected string m_strFwVersion = null;
        protected string m_strAppVersion = null;
        protected string m_Path = null;
        protected string m_Path1 = null;
        protected string m_Pathv = null;
        /// <summary>
        /// Holds the last command passed to RunCommand, and stays CMD_INVALID until one is run.
        /// </summary>
        protected CMD_TYPE m_cmdType = CMD_TYPE.CMD_INVALID;

        protected DataLog m_DataLog = null;

        protected bool m_LogEnable = false;

        public static DataSetting GetDataSetting()
        {
            return m_dataSetting;
        }

        public DataSetting(PLATFORM_TYPE platform)
        {
            // Each new instance replaces the one that GetDataSetting returns.
            m_dataSetting = this;
            m_platform = platform;

            STsensor = null;
            m_cmdType = CMD_TYPE.CMD_INVALID;

            Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            m_strAppVersion = ver.ToString();
            m_APP_Version.major = ver.Major;
            m_APP_Version.minor = ver.Minor;
            m_APP_Version.build = ver.Build;

            if (platform == PLATFORM_TYPE.COMBO)
            {
                m_Path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                          + "\\DalbeRio\\VL53L5_TofCombo_CalibrationTool_" + m_strAppVersion + "\\";
            }
            else if (platform == PLATFORM_TYPE.AMD_ITE)
            {
                m_Path  = Utility.installDir() + "\\config\\"; 
                m_Pathv = Utility.installDir() + "\\version\\";
            }
            else
            {
                m_Path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                          + "\\DalbeRio\\VL53L5_ISH_CalibrationTool\\";
            }

            // Only AMD_ITE sets m_Pathv, so the other platforms write version.txt into m_Path.
            m_Pathv = m_Pathv ?? m_Path;
            if (!Directory.Exists(m_Path))
            {
                Directory.CreateDirectory(m_Path);
            }
            if (!Directory.Exists(m_Pathv))
            {
                Directory.CreateDirectory(m_Pathv);
            }

            // FileMode.Create on the next lines truncates any existing version.txt, and the public
            // writer stays open afterward.
            m_iniFile = new IniFile(this.m_Pathv + "version.txt");
            string fipath = m_Pathv+ "version.txt";
            m_DebugFilev = new FileStream(fipath, FileMode.Create);
            m_DebugStreamWriterv = new StreamWriter(m_DebugFilev);

            // The name is built from day, month abbreviation, year, hour, minute, second and
            // milliseconds, so runs started in different milliseconds get separate debug files.
            string path1 = m_Path + "Debug_" + DateTime.Now.ToString("dd_MMM_yyyy_HH_mm_ss_fff") + ".txt";
            m_DebugFile1 = new FileStream(path1, FileMode.Create);
            m_DebugStreamWriter1 = new StreamWriter(m_DebugFile1);


            // Flush right away so the start line reaches the file even if nothing else is written.
            m_DebugStreamWriter1.WriteLine(Utility.methodName() + " : VL53L5_L7_IXVIRO_CalibrationTool_WT_V112 Start obnevo test");
            m_DebugStreamWriter1.Flush();
        }

        /// <summary>
        /// Returns 0 when sensors are listed, 1 if enumeration throws and 2 when none are found.
        /// Unlike InitSensorAPI, it runs even if a sensor is already held and does not flush after
        /// the no-sensor message.
        /// </summary>
        protected int  DisableAllSensorAPI()
        {
            m_DebugStreamWriter1.WriteLine(Utility.methodName() + " : Start GetAllSensors");
            m_DebugStreamWriter1.Flush();
            Sensor[] sensCollection = null;

            // Removing before adding keeps one subscription across repeated calls. Delegates built
            // from the same instance method compare equal, and removing one that was never added
            // does nothing.
            SensorManager.SensorEnter -= new SensorEnterEventHandler(SensorEnterEventHandler);
            SensorManager.SensorEnter += new SensorEnterEventHandler(SensorEnterEventHandler);

            try
            {
                // The returned array only decides success or failure. Capturing the sensor happens
                // in SensorEnterEventHandler.
                sensCollection = SensorManager.GetAllSensors();
            }
            catch (Exception e)
            {
                m_DebugStreamWriter1.WriteLine(Utility.methodName() + " : GetAllSensors exception");
                m_DebugStreamWriter1.WriteLine(Utility.methodName() + " : " + e.Message);
                m_DebugStreamWriter1.Flush();
                return 1;
            }

            if (sensCollection == null || sensCollection.Length == 0)
            {
                m_DebugStreamWriter1.WriteLine(Utility.methodName() + " : No sensor is found");
                return 2;
            }

            int nSensor = sensCollection.Length;
            return 0;
        }

        /// <summary>
        /// Returns 0 at once when a sensor is already captured. Otherwise it returns 0, 1 or 2 like
        /// DisableAllSensorAPI and logs the number of sensors found.
        /// </summary>
        protected int InitSensorAPI()
        {
            m_DebugStreamWriter1.WriteLine(Utility.methodName() + " : Start GetAllSensors");
            m_DebugStreamWriter1.Flush();
            if (STsensor != null)
                return 0;

            Sensor[] sensCollection = null;

            SensorManager.SensorEnter -= new SensorEnterEventHandler(SensorEnterEventHandler);
            SensorManager.SensorEnter += new SensorEnterEventHandler(SensorEnterEventHandler);

            try
            {
                sensCollection = SensorManager.GetAllSensors();
            }
            catch (Exception e)
            {
                m_DebugStreamWriter1.WriteLine(Utility.methodName() + " : GetAllSensors exception");
                m_DebugStreamWriter1.WriteLine(Utility.methodName() + " : " + e.Message);
                m_DebugStreamWriter1.Flush();
                return 1;
            }
            if (sensCollection == null || sensCollection.Length == 0)
            {
                m_DebugStreamWriter1.WriteLine(Utility.methodName() + " : No sensor is found");
                m_DebugStreamWriter1.Flush();
                return 2;
            }

            int nSensor = sensCollection.Length;
            m_DebugStreamWriter1.WriteLine(Utility.methodName() + " : SensorManager get {0}", nSensor);
            m_DebugStreamWriter1.Flush();
            return 0;
        }


        /// <summary>
        /// Clearing both fields makes SensorDetected false and drops the firmware version, so the
        /// next SensorEnter can capture a sensor again.
        /// </summary>
        protected void SensorLeaveEventHandler(Sensor sensor, Guid sensorID)
        {
            STsensor = null;
            m_strFwVersion = null;
        }

        /// <summary>
        /// The first sensor that SensorIsFound accepts is kept. Because the base SensorIsFound
        /// returns false, the base class never captures one.
        /// </summary>
        protected void SensorEnterEventHandler(Sensor sensor, SensorState state)
        {
            // Only a single Time of Flight sensor is supported
            if (STsensor != null)
                return;

            if (SensorIsFound(sensor))
            {
                STsensor = sensor;
                // Leave and data events from the captured sensor now reach this class's handlers.
                STsensor.SensorLeave += new SensorLeaveEventHandler(SensorLeaveEventHandler);
                STsensor.DataUpdated += new SensorDataUpdatedEventHandler(SensorDataUpdatedHandler);
            }
        }
        

        protected void SensorDataUpdatedHandler(Sensor sensor, SensorDataReport newData)
        {
            // Only the report is passed on, so overrides of SensorDataHandler do not receive the
            // sender.
            SensorDataHandler(newData);
        }

        /// <summary>
        /// By default, returns the InitSensorAPI code: 0 for success, 1 for an exception, 2 for no
        /// sensor.
        /// </summary>
        public virtual int Init()
        {
            return InitSensorAPI();
        }

        protected virtual bool SensorIsFound(Sensor sensor)
        {
            return false;
        }

        protected virtual void SensorDataHandler(SensorDataReport newData)
        {
            return;
        }

        /// <summary>
        /// The base version only records the command and reports 0, and overrides add the actual
        /// work.
        /// </summary>
        public virtual int RunCommand(CMD_TYPE cmdType)
        {
            m_cmdType = cmdType;

            return 0;
        }

        /// <summary>
        /// The base version always reports CMD_INVALID, meaning no follow-up command.
        /// </summary>
        public virtual CMD_TYPE PostCommand()
        {
            return CMD_TYPE.CMD_INVALID;
        }

        /// <summary>
        /// Creates a new output file with a timestamp in m_Path and keeps its path for
        /// CloseOutputFile.
        /// </summary>
        public virtual void CreateOutputFile()
        {
            m_strOutputFile = m_Path + "output_" + DateTime.Now.ToString("dd_MMM_yyyy_HH_mm_ss_fff") + ".txt";
            m_OutputFile = new FileStream(m_strOutputFile, FileMode.Create);
            m_OutputStreamWriter = new StreamWriter(m_OutputFile);
        }

        public virtual void CreateResultFile(string res)
        {
            return;
        }

        public virtual void CloseResultFile()
        {
            return;
        }

        public virtual void CloseDebugFile()
        {
            return;
        }

        /// <summary>
        /// StreamWriter.BaseStream is null after Close, so a second call skips the flush and close.
        /// The stored path survives unless bDelete is true and the file is deleted.
        /// </summary>
        public virtual void CloseOutputFile(bool bDelete)
        {
            if (m_OutputStreamWriter != null && m_OutputStreamWriter.BaseStream != null)
            {
                m_OutputStreamWriter.Flush();
                m_OutputStreamWriter.Close();
                m_OutputFile.Dispose();
            }
            if (bDelete)
            {
                if (m_strOutputFile != null && m_strOutputFile.Equals("") == false)
                {
                    File.Delete(m_strOutputFile);
                    m_strOutputFile = null;
                }
            }
        }

        public virtual void CreateDataLog()
        {
            return;
        }

        public virtual void CloseDataLog()
        {
            return;
        }

        /// <summary>
        /// The base version returns 0, and overrides supply the real ranging value.
        /// </summary>
        public virtual UInt32 GetRangingData()
        {
            return 0;
        }

        public UInt32 OffsetHeight
        {
            get
            {
                return m_offsetHeight;
            }
            set
            {
                m_offsetHeight = value;
            }
        }

        public UInt32 Offset_Reflectence
        {
            get
            {
                return m_offsetReflectance;
            }
            set
            {
                m_offsetReflectance = value;
            }
        }

        public bool LogEnable
        {
            get
            {
                return m_LogEnable;
            }
            set
            {
                m_LogEnable = value;
            }
        }

        public float XtalkResult
        {
            get
            {
                return m_xtalkResult;
            }
        }

        /// <summary>
        /// The stored short value is widened to int, with no change in value.
        /// </summary>
        public int OffsetInnerVal
        {
            get
            {
                return m_inner_offset_mm;
            }
        }

        public int OffsetOuterVal
        {
            get
            {
                return m_outer_offset_mm;
            }
        }

        public int OffsetRangeValue
        {
            get
            {
                return m_RangeL5;
            }
        }

        /// <summary>
        /// Formats with two decimals, so 3.14159 becomes "3.14", using the current culture's
        /// decimal separator.
        /// </summary>
        public string OffsetSingalRate
        {
            get
            {
                return m_SignalRateL5.ToString("0.00");
            }
        }

        public string FwVersion
        {
            get
            {
                return m_strFwVersion;
            }
        }

        public string AppVersion
        {
            get
            {
                return m_strAppVersion;
            }
        }

        public APP_Version APP_Version_Num
        {
            get
            {
                return m_APP_Version;
            }
        }

        public string DataPath
        {
            get
            {
                return m_Path;
            }
        }

        /// <summary>
        /// True only while a captured sensor has not sent a leave event.
        /// </summary>
        public bool SensorDetected
        {
            get
            {
                return (STsensor != null);
            }
        }

        public PLATFORM_TYPE Platform_Type
        {
            get
            {
                return m_platform;
            }
        }

    }
}
