/*
 * Gives each Calibration_Lib test a unique temp data root, points XDG_DATA_HOME at it and resets
 * SensorManager. Unless connect is false, it then connects the ProximitySensor built with "1.2.3".
 * ReadShared and ReadNewest read files the code under test may still hold open, and Dispose resets
 * the manager, releases the sensor, clears the variable and deletes the root.
 */
using System;
using System.IO;
using Windows7.Sensors;

namespace Calibration_Lib.Tests
{
    /// <summary>
    /// A fresh data folder (LocalApplicationData) and a connected proximity sensor stand-in.
    /// </summary>
    public class ComboFixture : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "calib-" + Guid.NewGuid().ToString("N"));

        public ProximitySensor Sensor { get; } = new ProximitySensor("1.2.3");

        public ComboFixture(bool connect = true)
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            SensorManager.Reset();
            if (connect)
                SensorManager.Connect(Sensor);
        }

        public static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the file be opened while another handle still has it open
            // for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        public string ReadNewest(string folder, string pattern)
        {
            var files = Directory.GetFiles(folder, pattern);
            // After a name sort the last name is read as the newest, which holds only when names
            // sort in creation order; with no match, the index -1 throws.
            Array.Sort(files);
            return ReadShared(files[files.Length - 1]);
        }

        public void Dispose()
        {
            SensorManager.Reset();
            Sensor.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Directory.Delete(Root, true);
        }
    }
}
