/*
 * Drives calibration of a proximity sensor found through the Windows7.Sensors API, and reads back
 * or replaces its firmware through a DFU interface. Commands reach the device by writing values to
 * the sensor's report interval. Every incoming report, whether an acknowledgement code or a
 * measurement, is appended by SensorDataHandler to a 256-slot ring buffer indexed by byte producer
 * and consumer counters. setReportInterval and getSensorData poll that buffer in 50 ms steps to
 * match acknowledgements and pick up results, so reports must keep arriving while a command waits.
 * PostCommand runs whichever command was last set, and GetLogData reads a flash region, parses
 * three calibration records from it and writes them to a CSV file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using Windows7.Sensors;

namespace Calibration_Lib
{
    public class ComboDataSetting : DataSetting
    {
        /// <summary>
        /// Default wait for one command step, in milliseconds: the pollers divide it by 50 and
        /// sleep 50 ms per empty check, so 5000 allows up to 101 sleeps.
        /// </summary>
        private const uint MAX_RESPONSE_TIME = 5000;
        public ComboDataSetting()
            : base(PLATFORM_TYPE.COMBO)
        {
            bool bErr = false;
            // The indices are bytes, so in the default unchecked context incrementing past 255
            // wraps to 0, and each index always addresses one of the 256 slots without a bounds
            // check.
            m_dataBuf = new uint[256];
            m_producer = 0;
            m_consumer = 0;
            m_preProducer = 0;


            // Each read's result is ORed into bErr, so a true result from any one of the five
            // reads makes the block below reset all five settings to their defaults, including any
            // that were read successfully.
            bErr |= m_iniFile.ReadDataItem2<uint>("Options", "rangingDistance", ref m_targetDistance);
            bErr |= m_iniFile.ReadDataItem2<uint>("Options", "rangingDistanceTolerance", ref m_targetDistanceTolerance);
            bErr |= m_iniFile.ReadDataItem2<uint>("Options", "OffsetHeight", ref m_offsetHeight);
            bErr |= m_iniFile.ReadDataItem2<uint>("Options", "Offset_Reflectence", ref m_offsetReflectance);

            bErr |= m_iniFile.ReadDataItem2<bool>("Options", "LogEnable", ref m_LogEnable);

            if (bErr == true)
            {
                // Defaults are assigned through properties; the two declared in this class also
                // write the value back to the ini file, so the file holds it on the next run.
                TargetDistance = 900;
                TargetDistanceTolerance = 10;
                OffsetHeight = 140;
                Offset_Reflectence = 5;
                LogEnable = false;
            }
        }
        /// <summary>
        /// Setting either ranging property persists it to the Options section at once, under the
        /// same key the constructor reads.
        /// </summary>
        public uint TargetDistance
        {
            set
            {
                m_targetDistance = value;
                m_iniFile.WriteDataItem<uint>("Options", "rangingDistance", m_targetDistance);
            }
            get
            {
                return m_targetDistance;
            }
        }
        public uint TargetDistanceTolerance
        {
            set
            {
                m_targetDistanceTolerance = value;
                m_iniFile.WriteDataItem<uint>("Options", "rangingDistanceTolerance", m_targetDistanceTolerance);
            }
            get
            {
                return m_targetDistanceTolerance;
            }
        }
        protected override bool SensorIsFound(Sensor sensor)
        {
            // A sensor qualifies only when its model contains the expected prefix, its description
            // matches exactly and its property set includes a connection type; an exception while
            // reading properties counts as not found.
            if (sensor.SensorModel.Contains("HID Sensor in FS Mode") && sensor.SensorDescription.Equals("Proximity Sensor"))
            {
                try
                {
                    IDictionary<PropertyKey, Object> properties = sensor.GetAllProperties();
                    if (properties.ContainsKey(SensorPropertyKeys.SENSOR_PROPERTY_CONNECTION_TYPE) == true)
                    {
                        // The firmware version is whatever remains of the model string once the
                        // prefix and its trailing space are removed.
                        m_strFwVersion = sensor.SensorModel.Replace("HID Sensor in FS Mode ","");
                        return true;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        private DFU_API dfu;

        /// <summary>
        /// Ring buffer of raw report values; the device's acknowledgement codes and measured values
        /// share it, and the pollers tell them apart by comparing each entry against RESPONSE_CODE.
        /// </summary>
        private uint[] m_dataBuf;
        private byte m_producer;
        private byte m_consumer;
        /// <summary>
        /// Producer position seen by the previous GetRangingData call, used only to detect whether
        /// a report has arrived since.
        /// </summary>
        private byte m_preProducer;

        private uint m_SensorData;
        protected override void SensorDataHandler(SensorDataReport newData)
        {
            // Parses the proximity field through its string form, keeps the newest value for
            // GetRangingData, then appends it at the producer index.
            m_SensorData = uint.Parse(newData.GetDataField(SensorPropertyKeys.SENSOR_DATA_TYPE_HUMAN_PROXIMITY_METERS).ToString());
            m_dataBuf[m_producer++] = m_SensorData;

        }
        public override CMD_TYPE PostCommand()
        {
            // Snapshot of the pending command; the field is set to CMD_INVALID at the end
            // whichever branch ran, and the snapshot is returned so the caller learns what was
            // handled.
            CMD_TYPE cmdtype = m_cmdType;

            if (cmdtype == CMD_TYPE.CMD_OFFSET)
            {
                m_DebugStreamWriter1.WriteLine("=====Start Offset Calibration=====");
                // Resetting both indices makes DumpDataBuffer, which prints slots 0 to producer-1,
                // show only the reports received during this calibration.
                m_consumer = m_producer = 0;
                PerformOffsetCali();
                DumpDataBuffer();

                m_DebugStreamWriter1.WriteLine("=====End Offset Calibration=====");
                m_DebugStreamWriter1.Flush();
            }
            else if (cmdtype == CMD_TYPE.CMD_XTALK)
            {
                m_DebugStreamWriter1.WriteLine("=====Start xTalk Calibration=====");
                m_consumer = m_producer = 0;
                PerformxTalkCali();
                DumpDataBuffer();
                m_DebugStreamWriter1.WriteLine("=====End xTalk Calibration=====");
                m_DebugStreamWriter1.Flush();
            }
            else if (cmdtype == CMD_TYPE.CMD_DFUMODE)
            {
                // Repeats the three-step entry sequence with 200 ms waits until the sensor
                // reference is null or a step throws; the returned responses are not checked.
                while (STsensor != null)
                {
                    try
                    {
                        setReportInterval(80808080, 200, RESPONSE_CODE.ACK_1, RESPONSE_CODE.NACK_1);
                        setReportInterval(0x8008DF11, 200, RESPONSE_CODE.ACK_2, RESPONSE_CODE.NACK_2);
                        setReportInterval(0x08000000, 200, RESPONSE_CODE.ENTER_DFU, RESPONSE_CODE.NACK_3);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }
            }
            else if (cmdtype == CMD_TYPE.CMD_RESET)
            {
                PerformReset();
            }
            m_cmdType = CMD_TYPE.CMD_INVALID;
            return cmdtype;
        }

        /// <summary>
        /// Returns 0 and latches the newest measurement into RangingDistance when the producer has
        /// moved since the previous call, and 1 when it has not; right after construction both
        /// positions are 0, so it returns 1 until a report arrives.
        /// </summary>
        public override uint GetRangingData()
        {
            if (m_preProducer == m_producer)
            {
                return 1;
            }
            else
            {
                m_preProducer = m_producer;
                m_rangingDistance = m_SensorData;
                return 0;
            }
        }
        private uint m_targetDistance;
        private uint m_targetDistanceTolerance;
        private uint m_rangingDistance;
        public uint RangingDistance
        {
            get
            {
                return m_rangingDistance;
            }
        }

        /// <summary>
        /// Returns 1 if the DFU device cannot be opened; otherwise reads from the start address
        /// into a buffer of 4096 bytes plus one block, parses it, leaves DFU and returns 0 whatever
        /// the parse result was.
        /// </summary>
        public int GetLogData()
        {
            // The DFU object is kept in a field because ExtractCalData reads its BlockSize when
            // dumping the buffer.
            dfu = new DFU_API();
            if (dfu.OpenDFU() == IntPtr.Zero)
            {
                return 1;
            }
            dfu.Operate(DFU_API.OPERATION.SET_ADDRESS, 0x08008000);
            // The size must stay 4096 plus BlockSize, since the hex dump in ExtractCalData walks
            // exactly that many bytes.
            byte[] buf = new byte[4096 + dfu.BlockSize];
            dfu.GetCalData(buf);
            ExtractCalData(buf);

            dfu.Operate(DFU_API.OPERATION.LEAVE_DFU, 0);
            dfu.CloseDFU();
            return 0;
        }
        /// <summary>
        /// Opens DFU to confirm the device is present, then runs the external DFU command-line tool
        /// from the current directory on the given file and blocks until it exits; returns 1 if DFU
        /// cannot be opened, else 0.
        /// </summary>
        public int UpgradeFw(string fwPath)
        {
            dfu = new DFU_API();
            if(dfu.OpenDFU() == IntPtr.Zero)
            {
                return 1;
            }
            String app_Path = Environment.CurrentDirectory + "\\DfuSeCommand.exe";
            // The firmware path is wrapped in quotes so a path containing spaces reaches the tool
            // as one argument.
            String cmdLine = "-c -d --v --fn \"" + fwPath + "\"";
            try
            {
                // Start the child process.
                System.Diagnostics.Process p = System.Diagnostics.Process.Start(app_Path, cmdLine);
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                // When the tool cannot be started, DFU is still left and closed before the error
                // is rethrown with this method's name in front.
                dfu.Operate(DFU_API.OPERATION.LEAVE_DFU, 0);
                dfu.CloseDFU();
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }


            dfu.Operate(DFU_API.OPERATION.LEAVE_DFU, 0);
            dfu.CloseDFU();
            return 0;
        }

        private void PerformReset()
        {
            // Two three-step commands, each expecting ACK_3 as its final response; their results
            // are only logged, not returned.
            SendCommand(80808080, 0x80080DB6, 0x82000001, "PerformReset:StartRanging:", MAX_RESPONSE_TIME, RESPONSE_CODE.ACK_3);
            SendCommand(80808080, 0x80080DB6, 0x81010000, "PerformReset:change to default mode:", MAX_RESPONSE_TIME, RESPONSE_CODE.ACK_3);
        }

        private void PerformxTalkCali()
        {
            // The crosstalk step gets twice the normal wait and must end with
            // XTALK_CALIBRATION_COMPLETED instead of ACK_3; the fetch command that follows puts
            // the stored result into the report stream.
            SendCommand(80808080, 0x8008C6CA, 0x80000000, "PerformxTalkCali:", MAX_RESPONSE_TIME * 2, RESPONSE_CODE.XTALK_CALIBRATION_COMPLETED);
            SendCommand(80808080, 0x80080DB6, 0x81010016, "Fetch algo__crosstalk_compensation_plane_offset_kcps:", MAX_RESPONSE_TIME, RESPONSE_CODE.ACK_3);
            // The raw value is divided by 100 as a float, so a report of 1234 becomes 12.34.
            m_xtalkResult = (float)getSensorData(MAX_RESPONSE_TIME) / 100;
            m_OutputStreamWriter.WriteLine("xTalk Result:" + m_xtalkResult.ToString());
            m_OutputStreamWriter.Flush();
            // Each calibration ends with a reset, whose second command switches the device back to
            // its default mode.
            PerformReset();
        }
        private void PerformOffsetCali()
        {
            // Reflectance sits from bit 16 up and height in the low 16 bits, under the top bit;
            // with the defaults 5 and 140 this is 0x80000000 | 0x50000 | 0x8C = 0x8005008C. A
            // height above 0xFFFF would spill into the reflectance bits.
            uint cmd1 = 0x80000000 | m_offsetReflectance << 16 | m_offsetHeight;
            SendCommand(80808080, 0x80080FF5, cmd1, "PerformOffsetCali:", 10000, RESPONSE_CODE.OFFSET_CALIBRATION_COMPLETED);
            SendCommand(80808080, 0x80080DB6, 0x8101000C, "Fetch Offset inner:", MAX_RESPONSE_TIME, RESPONSE_CODE.ACK_3);
            uint value = getSensorData(MAX_RESPONSE_TIME);
            // The reported value carries an offset of 1000; the unsigned subtraction wraps and the
            // short cast restores the sign, so 1012 gives 12 and 995 gives -3.
            m_inner_offset_mm = (short)(value - 1000);
            m_OutputStreamWriter.WriteLine("OffsetInnerValue:" + m_inner_offset_mm.ToString());
            SendCommand(80808080, 0x80080DB6, 0x8101000D, "Fetch Offset outer:", MAX_RESPONSE_TIME, RESPONSE_CODE.ACK_3);
            value = getSensorData(MAX_RESPONSE_TIME);
            m_outer_offset_mm = (short)(value - 1000);
            m_OutputStreamWriter.WriteLine("OffsetOuterValue:" + m_outer_offset_mm.ToString());

            m_OutputStreamWriter.Flush();
            PerformReset();
        }
        /// <summary>
        /// Returns the first buffered value that is neither ACK_3 nor NACK_3, waiting up to about
        /// MaxTime; ACK_3 has to be skipped because setReportInterval leaves the consumer on the
        /// acknowledgement it matched. Time is counted only while the buffer is empty, so a run of
        /// acknowledgements does not use up the wait. Returns 0 when there is no sensor.
        /// </summary>
        uint getSensorData(uint MaxTime = MAX_RESPONSE_TIME)
        {
            if (STsensor == null) return 0;
            uint rsp3 = 0;
            int idx = 0;
            uint divTime = MaxTime / 50;
            while (idx <= divTime)
            {
                if (m_consumer != m_producer)
                {
                    rsp3 = m_dataBuf[m_consumer++];
                    if ((rsp3 != (int)RESPONSE_CODE.NACK_3) && (rsp3 != (int)RESPONSE_CODE.ACK_3))
                    {
                        break;
                    }
                }
                else
                {
                    Thread.Sleep(50);
                    idx++;
                }
            }
            // On timeout the value returned is the slot the next report would fill, so it holds an
            // older entry or 0; it is logged as FAKE DATA with its neighbours, whose byte indices
            // wrap, so consumer 0 shows slot 255 before it.
            if (idx > divTime)
            {
                byte lastIndex = (byte)(m_consumer - 1);
                byte nextIndex = (byte)(m_consumer + 1);
                rsp3 = m_dataBuf[m_consumer];
                if ((m_DebugStreamWriter1 != null) && (m_DebugStreamWriter1.BaseStream != null))
                {
                    m_DebugStreamWriter1.WriteLine("[" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString() + ":" + DateTime.Now.Millisecond.ToString() + "]===FAKE DATA===" + m_dataBuf[lastIndex].ToString() + "|" + rsp3.ToString() + "|" + m_dataBuf[nextIndex].ToString());
                    m_DebugStreamWriter1.Flush();
                }
            }
            return rsp3;
        }
        /// <summary>
        /// Appends only responses that differ from the expected acknowledgement: any non-ACK value
        /// for the first two steps, but for the third only NACK_3 or NO_RESPONSE, so completion
        /// codes such as OFFSET_CALIBRATION_COMPLETED pass silently. Nothing is written when every
        /// step succeeded or the debug writer is missing.
        /// </summary>
        private void WriteDebugInfo(RESPONSE_CODE code1, RESPONSE_CODE code2, RESPONSE_CODE code3, string startInfo)
        {
            if ((m_DebugStreamWriter1 != null) && (m_DebugStreamWriter1.BaseStream != null))
            {
                string info = startInfo;
                if (code1 != RESPONSE_CODE.ACK_1) info += "RSP1:" + code1.ToString();
                if (code2 != RESPONSE_CODE.ACK_2) info += "RSP2:" + code2.ToString();
                if ((code3 == RESPONSE_CODE.NACK_3) || (code3 == RESPONSE_CODE.NO_RESPONSE)) info += "RSP3:" + code3.ToString();
                if (info != startInfo)
                {
                    m_DebugStreamWriter1.WriteLine("[" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString() + ":" + DateTime.Now.Millisecond.ToString() + "]" + info);
                    m_DebugStreamWriter1.Flush();
                }
            }
        }
        /// <summary>
        /// Sends one command as three consecutive report-interval writes, each waiting for its own
        /// ACK/NACK pair; later steps are sent even after an earlier step failed, and only the
        /// third step's response is returned, the first two reaching only the log.
        /// </summary>
        RESPONSE_CODE SendCommand(uint cmd1, uint cmd2, uint cmd3, string startInfo, uint cmd3_MaxTime = MAX_RESPONSE_TIME, RESPONSE_CODE ACK3 = RESPONSE_CODE.ACK_3)
        {
            RESPONSE_CODE rsp1 = setReportInterval(cmd1, MAX_RESPONSE_TIME, RESPONSE_CODE.ACK_1, RESPONSE_CODE.NACK_1);
            RESPONSE_CODE rsp2 = setReportInterval(cmd2, MAX_RESPONSE_TIME, RESPONSE_CODE.ACK_2, RESPONSE_CODE.NACK_2);
            RESPONSE_CODE rsp3 = setReportInterval(cmd3, cmd3_MaxTime, ACK3, RESPONSE_CODE.NACK_3);
            WriteDebugInfo(rsp1, rsp2, rsp3, startInfo);
            return rsp3;
        }
        /// <summary>
        /// Writes value to the sensor's report interval and scans new reports for ACK or NACK,
        /// stepping over any other value; returns NO_RESPONSE if neither arrives within MaxTime or
        /// there is no sensor.
        /// </summary>
        RESPONSE_CODE setReportInterval(uint value, uint MaxTime, RESPONSE_CODE ACK, RESPONSE_CODE NACK)
        {
            RESPONSE_CODE rsp3 = RESPONSE_CODE.NO_RESPONSE;
            uint timeOut = MaxTime / 50;
            if (STsensor == null) return rsp3;
            // Jumping to the producer first discards everything already buffered, so an
            // acknowledgement left from an earlier step cannot be matched again.
            m_consumer = m_producer;
            STsensor.ReportInterval = value;
            int idx = 0;
            while (idx <= timeOut)
            {
                if (m_consumer != m_producer)
                {
                    if (m_dataBuf[m_consumer] == (int)ACK)
                    {
                        rsp3 = ACK;
                        break;
                    }
                    else if (m_dataBuf[m_consumer] == (int)NACK)
                    {
                        rsp3 = NACK;
                        break;
                    }
                    m_consumer++;
                }
                else
                {
                    Thread.Sleep(50);
                    idx++;
                }
            }
            if (idx > timeOut)
            {
                rsp3 = RESPONSE_CODE.NO_RESPONSE;
            }

            return rsp3;
        }

        /// <summary>
        /// Sequential layout with Pack = 1 makes this four contiguous ints, 16 bytes, so
        /// Marshal.PtrToStructure reads it straight from the flash bytes after its marker.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LogData_OffsetCal
        {
            public int OffsetInner;
            public int OffsetOuter;
            public int NVMOffsetInner;
            public int NVMOffsetOuter;

        };
        /// <summary>
        /// Nine ints, 36 bytes, copied from the flash bytes the same way.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LogData_RefSpad
        {
            public int global_config__spad_enables_ref_0;
            public int global_config__spad_enables_ref_1;
            public int global_config__spad_enables_ref_2;
            public int global_config__spad_enables_ref_3;
            public int global_config__spad_enables_ref_4;
            public int global_config__spad_enables_ref_5;
            public int global_config__ref_en_start_select;
            public int ref_spad_man__num_requested_ref_spads;
            public int ref_spad_man__ref_location;
        };

        /// <summary>
        /// Combined row for the CSV log, gathering the fields of the three flash records; DataLog
        /// writes it by reflection and it is never marshalled, so it carries no layout attributes.
        /// </summary>
        public struct LogData_customer
        {
            public int global_config__spad_enables_ref_0;
            public int global_config__spad_enables_ref_1;
            public int global_config__spad_enables_ref_2;
            public int global_config__spad_enables_ref_3;
            public int global_config__spad_enables_ref_4;
            public int global_config__spad_enables_ref_5;
            public int global_config__ref_en_start_select;
            public int ref_spad_man__num_requested_ref_spads;
            public int ref_spad_man__ref_location;
            public int OffsetInner;
            public int OffsetOuter;
            public int NVMOffsetInner;
            public int NVMOffsetOuter;
            public int algo__crosstalk_compensation_plane_offset_kcps;
            public int algo__crosstalk_compensation_x_plane_gradient_kcps;
            public int algo__crosstalk_compensation_y_plane_gradient_kcps;
            public int[] bin_data;
            public int zero_distance_phase;
        };
        /// <summary>
        /// Three ints, a 12-element int array laid out inline, and one int: 16 ints, 64 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LogData_xTalkCal
        {
            public int algo__crosstalk_compensation_plane_offset_kcps;
            public int algo__crosstalk_compensation_x_plane_gradient_kcps;
            public int algo__crosstalk_compensation_y_plane_gradient_kcps;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.U4)]
            public int[] bin_data;
            public int zero_distance_phase;
        };
        /// <summary>
        /// Scans from offset 1024 for runs of four 0xA0 bytes marking each record: the first holds
        /// the reference SPAD record, the second the offset record, the third, searched from 3072,
        /// the crosstalk record. Returns 1 when the first marker ends at or after 2048, 2 when the
        /// second ends at or after 3072, otherwise 0. Dumping reads dfu.BlockSize, so dfu must
        /// already be set.
        /// </summary>
        int ExtractCalData(byte[] buffer, bool dump = false)
        {
            int result = 0;
            int NVMchk = 0;
            int dataOffsetFlags = 0;
            int size;
            int i = 1024;
            LogData_customer logData = new LogData_customer();
            logData.bin_data = new int[12];
            LogData_RefSpad refSpadData = new LogData_RefSpad();
            LogData_OffsetCal OffsetCalData = new LogData_OffsetCal();
            LogData_xTalkCal xTalkData = new LogData_xTalkCal();
            xTalkData.bin_data = new int[12];

            // This open call uses m_Path directly rather than the constructor's folder;
            // datalog.csv is overwritten each call, so it holds one heading row and at most one
            // data row.
            DataLog datalog = new DataLog(m_Path, "cal");
            datalog.open(m_Path, "datalog.csv", false);
            datalog.addHeading(logData);
            while (i < buffer.Length)
            {
                // NVMchk counts consecutive 0xA0 bytes and any other byte resets it; once it
                // reaches 4, the next pass reads no byte and instead raises dataOffsetFlags to 1,
                // 3 or 5, choosing which record to read.
                if (NVMchk>=0 && NVMchk <=3)
                {
                    if (buffer[i++] == 0xa0) NVMchk++;
                    else NVMchk = 0;
                }
                else
                {
                    dataOffsetFlags++;
                }


                if (dataOffsetFlags == 1)
                {
                    if (i >= 2048)
                    {
                        result = 1;
                        break;
                    }
                    // Skips 36 bytes after the marker: with the last 0xA0 at offset 1100, i is
                    // 1101, the record is read from 1137 to 1172, and scanning restarts at 2048.
                    i += 36;
                    size = Marshal.SizeOf(refSpadData);
                    IntPtr ptr = Marshal.AllocHGlobal(size);
                    Marshal.Copy(buffer, i, ptr, size);
                    refSpadData = (LogData_RefSpad)Marshal.PtrToStructure(ptr, typeof(LogData_RefSpad));
                    Marshal.FreeHGlobal(ptr);
                    logData.global_config__spad_enables_ref_0 = refSpadData.global_config__spad_enables_ref_0;
                    logData.global_config__spad_enables_ref_1 = refSpadData.global_config__spad_enables_ref_1;
                    logData.global_config__spad_enables_ref_2 = refSpadData.global_config__spad_enables_ref_2;
                    logData.global_config__spad_enables_ref_3 = refSpadData.global_config__spad_enables_ref_3;
                    logData.global_config__spad_enables_ref_4 = refSpadData.global_config__spad_enables_ref_4;
                    logData.global_config__spad_enables_ref_5 = refSpadData.global_config__spad_enables_ref_5;
                    logData.global_config__ref_en_start_select = refSpadData.global_config__ref_en_start_select;
                    logData.ref_spad_man__num_requested_ref_spads = refSpadData.ref_spad_man__num_requested_ref_spads;
                    logData.ref_spad_man__ref_location = refSpadData.ref_spad_man__ref_location;
                    NVMchk = 0;
                    // Moving the flag to an even value and clearing NVMchk lets the next marker
                    // raise it to the next odd case.
                    dataOffsetFlags++;
                    i = 2048;
                }
                else if (dataOffsetFlags == 3)
                {
                    if (i >= 3072)
                    {
                        result = 2;
                        break;
                    }
                    i += 16;
                    size = Marshal.SizeOf(OffsetCalData);
                    IntPtr ptr = Marshal.AllocHGlobal(size);
                    Marshal.Copy(buffer, i, ptr, size);
                    OffsetCalData = (LogData_OffsetCal)Marshal.PtrToStructure(ptr, typeof(LogData_OffsetCal));
                    Marshal.FreeHGlobal(ptr);
                    logData.OffsetInner = OffsetCalData.OffsetInner;
                    logData.OffsetOuter = OffsetCalData.OffsetOuter;
                    logData.NVMOffsetInner = OffsetCalData.NVMOffsetInner;
                    logData.NVMOffsetOuter = OffsetCalData.NVMOffsetOuter;
                    NVMchk = 0;
                    dataOffsetFlags++;
                    i = 3072;
                }
                else if (dataOffsetFlags == 5)
                {
                    // This record has no region bound; it is read 64 bytes past the marker, then
                    // the merged row is written and the scan stops.
                    i += 64;
                    size = Marshal.SizeOf(xTalkData);
                    IntPtr ptr = Marshal.AllocHGlobal(size);
                    Marshal.Copy(buffer, i, ptr, size);
                    xTalkData = (LogData_xTalkCal)Marshal.PtrToStructure(ptr, typeof(LogData_xTalkCal));
                    Marshal.FreeHGlobal(ptr);
                    logData.algo__crosstalk_compensation_plane_offset_kcps = xTalkData.algo__crosstalk_compensation_plane_offset_kcps;
                    logData.algo__crosstalk_compensation_x_plane_gradient_kcps = xTalkData.algo__crosstalk_compensation_x_plane_gradient_kcps;
                    logData.algo__crosstalk_compensation_y_plane_gradient_kcps = xTalkData.algo__crosstalk_compensation_y_plane_gradient_kcps;
                    logData.bin_data[0] = xTalkData.bin_data[0];
                    logData.bin_data[1] = xTalkData.bin_data[1];
                    logData.bin_data[2] = xTalkData.bin_data[2];
                    logData.bin_data[3] = xTalkData.bin_data[3];
                    logData.bin_data[4] = xTalkData.bin_data[4];
                    logData.bin_data[5] = xTalkData.bin_data[5];
                    logData.bin_data[6] = xTalkData.bin_data[6];
                    logData.bin_data[7] = xTalkData.bin_data[7];
                    logData.bin_data[8] = xTalkData.bin_data[8];
                    logData.bin_data[9] = xTalkData.bin_data[9];
                    logData.bin_data[10] = xTalkData.bin_data[10];
                    logData.bin_data[11] = xTalkData.bin_data[11];
                    logData.zero_distance_phase = xTalkData.zero_distance_phase;
                    datalog.addData(logData);
                    break;
                }
            }//while
            datalog.close();
            // A full hex dump is written when a marker was out of range, not all three records
            // were found, or a dump was requested.
            if (((result != 0) || (dataOffsetFlags != 5)) || dump == true)
            {
                uint dumpAddress = 0x08008000;
                FileStream MemoryDataFile = new FileStream(m_Path + "\\dump.txt", FileMode.Create);
                StreamWriter MemoryDataStream = new StreamWriter(MemoryDataFile);
                i = 0;
                // Writes 16 bytes per line labelled with the flash address, starting at the
                // address GetLogData reads from, e.g. "08008000: " and 16 two-digit hex bytes; the
                // length walked must be a multiple of 16 or the last line reads past the buffer.
                while (i < (4096 + dfu.BlockSize))
                {
                    MemoryDataStream.WriteLine(dumpAddress.ToString("X8") + ": "
                        + buffer[i].ToString("X2") + " " + buffer[i + 1].ToString("X2") + " " + buffer[i + 2].ToString("X2") + " " + buffer[i + 3].ToString("X2") + " "
                        + buffer[i + 4].ToString("X2") + " " + buffer[i + 5].ToString("X2") + " " + buffer[i + 6].ToString("X2") + " " + buffer[i + 7].ToString("X2") + " "
                        + buffer[i + 8].ToString("X2") + " " + buffer[i + 9].ToString("X2") + " " + buffer[i + 10].ToString("X2") + " " + buffer[i + 11].ToString("X2") + " "
                        + buffer[i + 12].ToString("X2") + " " + buffer[i + 13].ToString("X2") + " " + buffer[i + 14].ToString("X2") + " " + buffer[i + 15].ToString("X2"));
                    i += 16;
                    dumpAddress += 16;
                }
                MemoryDataStream.Flush();
                MemoryDataStream.Close();
                MemoryDataFile.Close();
            }

            return result;
        }
        /// <summary>
        /// Writes slots 0 to producer-1 in hex and both indices to the debug log without flushing;
        /// PostCommand flushes after its end marker.
        /// </summary>
        void DumpDataBuffer()
        {
            string str = "data buffer(hex):";
            for (int i = 0; i < m_producer; i++) str += m_dataBuf[i].ToString("X") + " ";
            str += "producer=" + m_producer.ToString() + "consumer=" + m_consumer.ToString();
            m_DebugStreamWriter1.WriteLine(str);
        }
        /// <summary>
        /// Codes the device puts in the report stream: ACK_n and NACK_n answer step n of a
        /// three-step command, the completion codes are passed as the expected third
        /// acknowledgement for calibration and DFU entry, and NO_RESPONSE is produced locally on
        /// timeout.
        /// </summary>
        public enum RESPONSE_CODE
        {
            ACK_1 = 0xFF10,
            ACK_2 = 0xFF20,
            ACK_3 = 0xFF30,
            NACK_1 = 0xFF11,
            NACK_2 = 0xFF21,
            NACK_3 = 0xFF31,
            ENTER_DFU = 0xFF32,
            OFFSET_CALIBRATION_COMPLETED = 0xFF33,
            XTALK_CALIBRATION_COMPLETED = 0xFF34,
            NO_RESPONSE = 0xFFFF
        } ;
    }
}
