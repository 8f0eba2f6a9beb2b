// Stand-in for the COMBO HID proximity sensor (a device, not real code of it): answers the command
// protocol that Calibration_Lib's ComboDataSetting writes through ReportInterval, and reports the
// measured distance (mm) every 100 ms while ranging. A command is three writes: 80808080 (ACK_1),
// a command word (ACK_2) and its argument (ACK_3, or the code that ends a calibration); a register
// fetch then reports the register's value.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Windows7.Sensors
{
    public class ProximitySensor : Sensor, IDisposable
    {
        public const uint ACK_1 = 0xFF10, ACK_2 = 0xFF20, ACK_3 = 0xFF30;
        public const uint NACK_1 = 0xFF11, NACK_2 = 0xFF21, NACK_3 = 0xFF31;
        public const uint ENTER_DFU = 0xFF32, OFFSET_CALIBRATION_COMPLETED = 0xFF33, XTALK_CALIBRATION_COMPLETED = 0xFF34;

        private const uint Start = 80808080, Register = 0x80080DB6, XtalkCal = 0x8008C6CA, OffsetCal = 0x80080FF5, Dfu = 0x8008DF11;

        private readonly object _lock = new object();
        private readonly Timer _timer;
        private uint _command;
        private int _step;
        private bool _ranging = true;

        public ProximitySensor(string firmwareVersion = "1.0.0")
            : base("HID Sensor in FS Mode " + firmwareVersion, "Proximity Sensor")
        {
            _timer = new Timer(_ => Measure(), null, 100, 100);
        }

        /// <summary>Where the target is, in mm.</summary>
        public uint DistanceMm { get; set; } = 900;

        /// <summary>The ranging error of the inner and outer zones, which offset calibration measures.</summary>
        public int InnerBiasMm { get; set; }
        public int OuterBiasMm { get; set; }

        /// <summary>Cover-glass crosstalk, which xtalk calibration measures.</summary>
        public float CrosstalkKcps { get; set; }

        /// <summary>Answers every command argument with NACK_3.</summary>
        public bool RejectCommands { get; set; }

        /// <summary>Gives no answer at all.</summary>
        public bool Silent { get; set; }

        /// <summary>Calibration results kept by the sensor.</summary>
        public short InnerOffsetMm { get; private set; }
        public short OuterOffsetMm { get; private set; }
        public float XtalkKcps { get; private set; }
        public bool InDfuMode { get; private set; }

        public void Dispose() => _timer.Dispose();

        private void Send(uint value) =>
            Report(new Dictionary<PropertyKey, object> { [SensorPropertyKeys.SENSOR_DATA_TYPE_HUMAN_PROXIMITY_METERS] = value });

        private void Measure()
        {
            lock (_lock)
            {
                if (_ranging && !InDfuMode)
                    Send((uint)Math.Max(0, DistanceMm + InnerBiasMm - InnerOffsetMm));
            }
        }

        protected override void OnReportIntervalSet(uint value)
        {
            bool enterDfu = false;
            lock (_lock)
            {
                if (Silent || InDfuMode)
                    return;
                if (value == Start)
                {
                    _ranging = false;
                    _step = 1;
                    Send(ACK_1);
                    return;
                }
                if (_step == 1)
                {
                    bool known = value == Register || value == XtalkCal || value == OffsetCal || value == Dfu;
                    _step = known ? 2 : 0;
                    _command = value;
                    Send(known ? ACK_2 : NACK_2);
                    return;
                }
                if (_step != 2 || RejectCommands)
                {
                    Send(_step == 2 ? NACK_3 : NACK_1);
                    _step = 0;
                    return;
                }
                _step = 0;
                enterDfu = Execute(value);
            }
            if (enterDfu)
                SensorManager.Disconnect(this);
        }

        /// <summary>Carries out a command's argument; true when the sensor leaves for DFU mode.</summary>
        private bool Execute(uint argument)
        {
            switch (_command)
            {
                case OffsetCal:
                    uint height = argument & 0xFFFF;
                    InnerOffsetMm = (short)(DistanceMm + InnerBiasMm - height);
                    OuterOffsetMm = (short)(DistanceMm + OuterBiasMm - height);
                    Send(OFFSET_CALIBRATION_COMPLETED);
                    return false;
                case XtalkCal:
                    XtalkKcps = CrosstalkKcps;
                    Send(XTALK_CALIBRATION_COMPLETED);
                    return false;
                case Dfu when argument == 0x08000000:
                    InDfuMode = true;
                    Send(ENTER_DFU);
                    return true;
                case Register when argument == 0x82000001 || argument == 0x81010000:
                    _ranging = true;
                    Send(ACK_3);
                    return false;
                case Register when argument == 0x8101000C || argument == 0x8101000D || argument == 0x81010016:
                    Send(ACK_3);
                    Send(argument == 0x8101000C ? (uint)(InnerOffsetMm + 1000)
                        : argument == 0x8101000D ? (uint)(OuterOffsetMm + 1000)
                        : (uint)Math.Round(XtalkKcps * 100));
                    return false;
                default:
                    Send(NACK_3);
                    return false;
            }
        }
    }
}
