// Stand-in for the Windows 7 sensor API (Windows7.Sensors), not the real library: the types that
// Calibration_Lib names. Sensors are attached with SensorManager.Connect; GetAllSensors announces
// each attached sensor to SensorEnter as ready, as the API does for sensors this application may use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Windows7.Sensors
{
    public enum SensorState
    {
        Ready = 0,
        NotAvailable = 1,
        NoData = 2,
        Initializing = 3,
        AccessDenied = 4,
        Error = 5
    }

    public delegate void SensorEnterEventHandler(Sensor sensor, SensorState state);

    public delegate void SensorLeaveEventHandler(Sensor sensor, Guid sensorID);

    public delegate void SensorDataUpdatedEventHandler(Sensor sensor, SensorDataReport newData);

    public struct PropertyKey : IEquatable<PropertyKey>
    {
        public PropertyKey(Guid formatId, uint propertyId)
        {
            FormatId = formatId;
            PropertyId = propertyId;
        }

        public Guid FormatId { get; }

        public uint PropertyId { get; }

        public bool Equals(PropertyKey other) => FormatId == other.FormatId && PropertyId == other.PropertyId;

        public override bool Equals(object obj) => obj is PropertyKey other && Equals(other);

        public override int GetHashCode() => FormatId.GetHashCode() ^ (int)PropertyId;
    }

    public static class SensorPropertyKeys
    {
        private static readonly Guid Common = new Guid("7F8383EC-D3EC-495C-A8CF-B8BBE85C2920");
        private static readonly Guid Biometric = new Guid("2299288A-6D9E-4B0B-B7EC-3528F89E40AF");

        public static readonly PropertyKey SENSOR_PROPERTY_CONNECTION_TYPE = new PropertyKey(Common, 11);
        public static readonly PropertyKey SENSOR_DATA_TYPE_HUMAN_PROXIMITY_METERS = new PropertyKey(Biometric, 4);
    }

    public class SensorDataReport
    {
        private readonly IDictionary<PropertyKey, object> _values;

        public SensorDataReport(IDictionary<PropertyKey, object> values)
        {
            _values = values;
        }

        public object GetDataField(PropertyKey key) => _values[key];
    }

    public class Sensor
    {
        private uint _reportInterval;

        public Sensor(string model, string description)
        {
            SensorModel = model;
            SensorDescription = description;
        }

        public Guid SensorID { get; } = Guid.NewGuid();

        public string SensorModel { get; }

        public string SensorDescription { get; }

        public event SensorLeaveEventHandler SensorLeave;

        public event SensorDataUpdatedEventHandler DataUpdated;

        /// <summary>
        /// Setting the interval here only stores it and calls OnReportIntervalSet, whereas the
        /// Windows 7 sensor API writes the value to the device as its report interval.
        /// </summary>
        public uint ReportInterval
        {
            get { return _reportInterval; }
            set
            {
                _reportInterval = value;
                OnReportIntervalSet(value);
            }
        }

        /// <summary>
        /// Returns a fixed set holding only the connection type, 1. The real API returns the
        /// device's own properties.
        /// </summary>
        public virtual IDictionary<PropertyKey, object> GetAllProperties() =>
            new Dictionary<PropertyKey, object> { [SensorPropertyKeys.SENSOR_PROPERTY_CONNECTION_TYPE] = 1u };

        /// <summary>What the device does when told a report interval.</summary>
        protected virtual void OnReportIntervalSet(uint value)
        {
        }

        protected void Report(IDictionary<PropertyKey, object> values) =>
            DataUpdated?.Invoke(this, new SensorDataReport(values));

        internal void Leave() => SensorLeave?.Invoke(this, SensorID);
    }

    public static class SensorManager
    {
        private static readonly List<Sensor> Attached = new List<Sensor>();

        public static event SensorEnterEventHandler SensorEnter;

        public static Sensor[] GetAllSensors()
        {
            Sensor[] sensors;
            lock (Attached)
                sensors = Attached.ToArray();
            foreach (var sensor in sensors)
                SensorEnter?.Invoke(sensor, SensorState.Ready);
            return sensors;
        }

        /// <summary>Attaches a sensor (the device is plugged in).</summary>
        public static void Connect(Sensor sensor)
        {
            lock (Attached)
                Attached.Add(sensor);
            SensorEnter?.Invoke(sensor, SensorState.Ready);
        }

        /// <summary>Detaches a sensor: its SensorLeave is raised.</summary>
        public static void Disconnect(Sensor sensor)
        {
            bool removed;
            lock (Attached)
                removed = Attached.Remove(sensor);
            if (removed)
                sensor.Leave();
        }

        /// <summary>Detaches every sensor and forgets the subscribers (a new session).</summary>
        public static void Reset()
        {
            foreach (var sensor in Attached.ToList())
                Disconnect(sensor);
            SensorEnter = null;
        }
    }
}
