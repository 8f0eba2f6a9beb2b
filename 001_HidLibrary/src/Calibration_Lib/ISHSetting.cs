using System;
using System.IO;
using System.Linq;

namespace Calibration_Lib
{
    /// <summary>
    /// The ISH platform: the time-of-flight sensor behind the integrated sensor hub, reached through
    /// HECI_API data exchanges. RunCommand carries a step out at once and returns 0, the sensor's
    /// own status, or an error code whose top byte names the operation that failed and whose low
    /// byte is the iss_status_code (9: a uDriver older than this library expects).
    /// </summary>
    public class ISHSetting : DataSetting
    {
        private const int ERR_GET_CALIBRATION = 1;
        private const int ERR_STATUS = 2;
        private const int ERR_OFFSET = 3;
        private const int ERR_XTALK_REFSPAD = 4;
        private const int ERR_VERSION = 5;
        private const int ERR_RESET = 6;
        private const int ERR_SET_CALIBRATION = 7;
        private const int ERR_VERIFY_CALIBRATION = 8;
        private const int ERR_VERSION_MISMATCH = 9;

        /// <summary>Calibration data kept in the ISS, as int32 values.</summary>
        private enum CalBlob { Layout, RefSpad, Xtalk16 = RefSpad + 9, Xtalk64, Offset16, Offset64, Count }

        public struct StepLog
        {
            public int Command;
            public int Result;
            public int Distance;
            public float SignalRate;
            public float AmbientRate;
            public int Value;
        }

        private readonly HECI_API m_heci = new HECI_API();
        private readonly object m_heciLock = new object();
        private HECI_API.sc_sensor_luid m_luid = new HECI_API.sc_sensor_luid { sensor_type = 0x00E1, vendor_id = 0x0001 };

        private bool m_writeToISS;
        private float m_xTalkThreshold;
        private uint m_targetDistance;
        private uint m_targetDistanceTolerance;
        private int m_rangingStatus;
        private int m_rangingDistance;
        private float m_rangingSignalRate;
        private float m_rangingAmbientRate;
        private float m_ambientRateL5;
        private int m_value;
        private int[] m_refSpad = new int[9];

        /// <summary>Set to accept any distance from a ranging step.</summary>
        public bool m_skiprangecheck = false;

        public ISHSetting()
            : base(PLATFORM_TYPE.ISH)
        {
            bool bErr = false;
            bErr |= m_iniFile.ReadDataItem2<uint>("Options", "OffsetHeight", ref m_offsetHeight);
            bErr |= m_iniFile.ReadDataItem2<uint>("Options", "Offset_Reflectence", ref m_offsetReflectance);
            bErr |= m_iniFile.ReadDataItem2<bool>("Options", "LogEnable", ref m_LogEnable);
            bErr |= m_iniFile.ReadDataItem2<bool>("Options", "WriteToISS", ref m_writeToISS);
            bErr |= m_iniFile.ReadDataItem2<float>("Options", "xTalkThreshold", ref m_xTalkThreshold);
            bErr |= m_iniFile.ReadDataItem2<uint>("Options", "rangingDistance", ref m_targetDistance);
            bErr |= m_iniFile.ReadDataItem2<uint>("Options", "rangingDistanceTolerance", ref m_targetDistanceTolerance);

            if (bErr == true)
            {
                OffsetHeight = 600;
                Offset_Reflectence = 5;
                LogEnable = false;
                WriteToISS = false;
                xTalkThreshold = 4.65f;
                m_targetDistance = 600;
                m_targetDistanceTolerance = 10;
            }
        }

        public bool WriteToISS
        {
            get { return m_writeToISS; }
            set
            {
                m_writeToISS = value;
                m_iniFile.WriteDataItem<bool>("Options", "WriteToISS", value);
            }
        }

        /// <summary>Highest crosstalk (kcps/SPAD) that passes the cover window check.</summary>
        public float xTalkThreshold
        {
            get { return m_xTalkThreshold; }
            set
            {
                m_xTalkThreshold = value;
                m_iniFile.WriteDataItem<float>("Options", "xTalkThreshold", value);
            }
        }

        public int DistanceL5 { get { return m_RangeL5; } }
        public float SignalRateL5 { get { return m_SignalRateL5; } }
        public int RangingStatus { get { return m_rangingStatus; } }
        public int RangingDistance { get { return m_rangingDistance; } }
        public float RangingSignalRate { get { return m_rangingSignalRate; } }
        public float RangingAmbientRate { get { return m_rangingAmbientRate; } }

        /// <summary>Reads the ISH and uDriver versions; the uDriver must be at least the one expected.</summary>
        public override int Init()
        {
            HECI_API.ish_version ish = new HECI_API.ish_version();
            lock (m_heciLock)
            {
                if (m_heci.ISHGetVersion_API(ref ish) == HECI_API.iss_status_code.ISS_STATUS_SUCCESS)
                    Debug("ISH version " + ish.major + "." + ish.minor + "." + ish.hotfix + "." + ish.build);
            }
            return RunCommand(CMD_TYPE.CMD_VERSION);
        }

        public override int RunCommand(CMD_TYPE cmdType)
        {
            byte[] payload;
            int ret;
            switch (cmdType)
            {
                case CMD_TYPE.CMD_VERSION:
                    ret = Exchange(cmdType, ERR_VERSION, out payload);
                    return ret != 0 ? ret : CheckVersion(payload);

                case CMD_TYPE.CMD_NVM_REFSPAD:
                case CMD_TYPE.CMD_REFSPAD_CAL:
                    ret = Exchange(cmdType, ERR_XTALK_REFSPAD, out payload);
                    if (payload.Length >= 36)
                        Buffer.BlockCopy(payload, 0, m_refSpad, 0, 36);
                    if (ret == 0 && cmdType == CMD_TYPE.CMD_REFSPAD_CAL)
                        ret = SaveToISS(blob => Array.Copy(m_refSpad, 0, blob, (int)CalBlob.RefSpad, 9));
                    return Record(cmdType, ret, "refspad=" + string.Join(" ", m_refSpad));

                case CMD_TYPE.CMD_XTALK16_CAL:
                case CMD_TYPE.CMD_XTALK64_CAL:
                    ret = Measure(cmdType, ERR_XTALK_REFSPAD, out payload);
                    m_xtalkResult = m_SignalRateL5;
                    if (ret == 0)
                        ret = SaveToISS(blob => blob[(int)(cmdType == CMD_TYPE.CMD_XTALK16_CAL ? CalBlob.Xtalk16 : CalBlob.Xtalk64)] = m_value);
                    return Record(cmdType, ret, Measured());

                case CMD_TYPE.CMD_OFFSET16_CAL:
                case CMD_TYPE.CMD_OFFSET64_CAL:
                    ret = Measure(cmdType, ERR_OFFSET, out payload, (byte)m_offsetHeight, (byte)(m_offsetHeight >> 8), (byte)m_offsetReflectance);
                    m_inner_offset_mm = m_outer_offset_mm = (short)m_value;
                    if (ret == 0)
                        ret = SaveToISS(blob => blob[(int)(cmdType == CMD_TYPE.CMD_OFFSET16_CAL ? CalBlob.Offset16 : CalBlob.Offset64)] = m_value);
                    return Record(cmdType, ret, Measured());

                case CMD_TYPE.CMD_NVM16_OFFSET:
                    return Record(cmdType, Measure(cmdType, ERR_OFFSET, out payload), Measured());

                case CMD_TYPE.CMD_RANGING_16:
                case CMD_TYPE.CMD_RANGING_64:
                case CMD_TYPE.CMD_RANGING:
                    ret = Measure(cmdType, ERR_OFFSET, out payload);
                    if (ret == 0 && !m_skiprangecheck && !InRange())
                        ret = ERR_STATUS << 24;
                    return Record(cmdType, ret, Measured());

                case CMD_TYPE.CMD_ChangeMode:
                    ret = Exchange(cmdType, ERR_STATUS, out payload);
                    return Record(cmdType, ret, "");

                case CMD_TYPE.CMD_RESET:
                    ret = Exchange(cmdType, ERR_RESET, out payload);
                    return Record(cmdType, ret, "");
            }
            return base.RunCommand(cmdType);
        }

        /// <summary>One ranging shot for the live display: 0 when it gave a reading.</summary>
        public override UInt32 GetRangingData()
        {
            byte[] payload;
            if (Exchange(CMD_TYPE.CMD_RANGING, ERR_OFFSET, out payload) != 0 || payload.Length < 16)
                return 1;
            m_rangingDistance = BitConverter.ToInt32(payload, 0);
            m_rangingSignalRate = BitConverter.ToInt32(payload, 4) / 100f;
            m_rangingAmbientRate = BitConverter.ToInt32(payload, 8) / 100f;
            m_rangingStatus = BitConverter.ToInt32(payload, 12);
            return 0;
        }

        private bool InRange()
        {
            long tolerance = m_targetDistance * m_targetDistanceTolerance / 100;
            return m_rangingStatus == 0 && Math.Abs(m_RangeL5 - (long)m_targetDistance) <= tolerance;
        }

        /// <summary>A step whose answer is a measurement: distance, signal rate, ambient rate and a value.</summary>
        private int Measure(CMD_TYPE cmdType, int operation, out byte[] payload, params byte[] args)
        {
            int ret = Exchange(cmdType, operation, out payload, args);
            if (payload.Length >= 16)
            {
                m_RangeL5 = m_rangingDistance = BitConverter.ToInt32(payload, 0);
                m_SignalRateL5 = m_rangingSignalRate = BitConverter.ToInt32(payload, 4) / 100f;
                m_ambientRateL5 = m_rangingAmbientRate = BitConverter.ToInt32(payload, 8) / 100f;
                m_value = m_rangingStatus = BitConverter.ToInt32(payload, 12);
            }
            return ret;
        }

        private string Measured()
        {
            return "distance=" + m_RangeL5 + "mm signal=" + m_SignalRateL5.ToString("0.00") + "kcps value=" + m_value;
        }

        /// <summary>
        /// Sends [command, args] and takes the answer [command, status, payload]: 0, the sensor's
        /// status when not 0 (-1 gives ERR_STATUS), or the operation's code with the HECI status.
        /// </summary>
        private int Exchange(CMD_TYPE cmdType, int operation, out byte[] payload, params byte[] args)
        {
            byte[] request = new byte[] { (byte)cmdType }.Concat(args).ToArray();
            byte[] response = new byte[m_heci.HECI_MAX_RESP_SIZE];
            UInt16 size = (UInt16)response.Length;
            HECI_API.iss_status_code status;
            payload = new byte[0];
            lock (m_heciLock)
            {
                status = m_heci.ISHDataExchange_API(m_luid, (UInt16)request.Length, request, ref size, response);
            }
            Debug(cmdType + ": " + status + ", " + size + " bytes");
            if (status != HECI_API.iss_status_code.ISS_STATUS_SUCCESS)
                return operation << 24 | (int)status;
            if (size < 2 || response[0] != (byte)cmdType)
                return operation << 24 | (int)HECI_API.iss_status_code.ISS_STATUS_HECI_RESPONSE_ERROR;
            payload = response.Skip(2).Take(size - 2).ToArray();
            sbyte sensorStatus = (sbyte)response[1];
            return sensorStatus == -1 ? ERR_STATUS << 24 : sensorStatus;
        }

        /// <summary>The uDriver must be at least major.(minor + 1) of this library's version.</summary>
        private int CheckVersion(byte[] payload)
        {
            if (payload.Length < 3)
                return ERR_VERSION << 24 | (int)HECI_API.iss_status_code.ISS_STATUS_HECI_RESPONSE_SIZE_ERROR;
            m_strFwVersion = payload[0] + "." + payload[1] + "." + payload[2];
            bool newEnough = payload[0] > m_APP_Version.major
                || (payload[0] == m_APP_Version.major && payload[1] >= m_APP_Version.minor + 1);
            return newEnough ? 0 : ERR_VERSION_MISMATCH << 24 | payload[2] << 16 | payload[1] << 8 | payload[0];
        }

        /// <summary>With WriteToISS, updates the sensor's calibration data in the ISS and reads it back.</summary>
        private int SaveToISS(Action<int[]> update)
        {
            if (!m_writeToISS)
                return 0;
            int[] blob = new int[(int)CalBlob.Count];
            byte[] stored;
            int ret = ReadCalibration(ERR_GET_CALIBRATION, out stored);
            if (ret != 0)
                return ret;
            if (stored.Length == blob.Length * 4)
                Buffer.BlockCopy(stored, 0, blob, 0, stored.Length);
            blob[(int)CalBlob.Layout] = 1;
            update(blob);
            byte[] data = new byte[blob.Length * 4];
            Buffer.BlockCopy(blob, 0, data, 0, data.Length);
            HECI_API.iss_status_code status;
            lock (m_heciLock)
            {
                status = m_heci.ISHSetCalibration_API(m_luid, (UInt32)data.Length, data);
            }
            if (status != HECI_API.iss_status_code.ISS_STATUS_SUCCESS)
                return ERR_SET_CALIBRATION << 24 | (int)status;
            ret = ReadCalibration(ERR_VERIFY_CALIBRATION, out stored);
            if (ret == 0 && !stored.SequenceEqual(data))
                ret = ERR_VERIFY_CALIBRATION << 24 | (int)HECI_API.iss_status_code.ISS_STATUS_HECI_RESPONSE_ERROR;
            Debug("calibration data saved to ISS: " + ret);
            return ret;
        }

        private int ReadCalibration(int operation, out byte[] data)
        {
            UInt32 size = m_heci.HECI_MAX_RESP_SIZE;
            byte[] buffer = new byte[size];
            HECI_API.iss_status_code status;
            lock (m_heciLock)
            {
                status = m_heci.ISHGetCalibration_API(m_luid, ref size, buffer);
            }
            data = buffer.Take((int)size).ToArray();
            return status == HECI_API.iss_status_code.ISS_STATUS_SUCCESS ? 0 : operation << 24 | (int)status;
        }

        private void Debug(string line)
        {
            m_DebugStreamWriter1.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
            m_DebugStreamWriter1.Flush();
        }

        /// <summary>Writes a step's outcome to the output file and, with LogEnable, to the data log; returns it.</summary>
        private int Record(CMD_TYPE cmdType, int ret, string values)
        {
            CreateOutputFile();
            m_OutputStreamWriter.WriteLine(cmdType + ": " + (ret == 0 ? "PASS" : "FAIL " + ret) + " " + values);
            m_OutputStreamWriter.Flush();
            CreateDataLog();
            if (m_DataLog != null && m_DataLog.isOpen())
            {
                m_DataLog.addData(new StepLog
                {
                    Command = (int)cmdType,
                    Result = ret,
                    Distance = m_RangeL5,
                    SignalRate = m_SignalRateL5,
                    AmbientRate = m_ambientRateL5,
                    Value = m_value
                });
            }
            return ret;
        }

        /// <summary>Opens a new output file unless one is open.</summary>
        public override void CreateOutputFile()
        {
            if (m_OutputStreamWriter == null || m_OutputStreamWriter.BaseStream == null)
                base.CreateOutputFile();
        }

        /// <summary>With LogEnable, opens a new data log in DataPath\DataLog unless one is open.</summary>
        public override void CreateDataLog()
        {
            if (!m_LogEnable || (m_DataLog != null && m_DataLog.isOpen()))
                return;
            m_DataLog = new DataLog(m_Path, "datalog");
            m_DataLog.open();
            m_DataLog.addHeading(new StepLog());
        }

        public override void CloseDataLog()
        {
            if (m_DataLog != null)
                m_DataLog.close();
        }

        /// <summary>Writes the overall PASS or FAIL of the calibration to DataPath\result.txt.</summary>
        public override void CreateResultFile(string res)
        {
            File.WriteAllText(m_Path + "result.txt", res + Environment.NewLine);
        }
    }
}
