/*
 * Tests DataLog, which writes struct fields as CSV rows under a DataLog folder, and IniFile, which
 * stores typed items, arrays and whole structs by section and key. Each instance gets its own temp
 * folder, deleted in Dispose. The structs declared here shape what is written. Headings come from
 * public field names in declaration order, and arrays expand to one column per element. Mixed
 * covers strings, decimals, dates, a class reference, an empty struct and an array holding a null.
 */
using System;
using System.IO;
using Xunit;

namespace Calibration_Lib.Tests
{
    public class DataLogIniFileTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "datalog-" + Guid.NewGuid().ToString("N"));

        public DataLogIniFileTests() => Directory.CreateDirectory(_root);

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Field order here sets the CSV column order, and Bins expands to Bins[0] through Bins[2]
        /// in the heading.
        /// </summary>
        public struct Sample
        {
            public int Id;
            public float Rate;
            public int[] Bins;
            public double Ratio;
        }

        public class Probe { public int Id; }

        public struct Marker { }

        /// <summary>
        /// As the expected heading shows, Inner (left null) and None (a struct without fields) add
        /// no columns, and the null element of Tags gives an empty cell.
        /// </summary>
        public struct Mixed
        {
            public string Name;
            public decimal Price;
            public DateTime When;
            public Probe Inner;
            public Marker None;
            public string[] Tags;
        }

        /// <summary>
        /// The fields span int, short, float and double, so the ini round trip checks each
        /// conversion; unset fields print as 0 in the CSV.
        /// </summary>
        public struct Settings
        {
            public int Count;
            public short Height;
            public float Gain;
            public double Scale;
        }

        [Fact]
        public void DataLog_WritesHeadingsFromTheFields_ThenEachRow()
        {
            var log = new DataLog(_root, "run");
            // open makes a file named run_ plus a suffix under _root/DataLog; addHeading takes the
            // names from the sample's fields, not its values.
            log.open();
            var sample = new Sample { Id = 7, Rate = 1.5f, Bins = new[] { 3, 4, 5 }, Ratio = 0.25 };
            log.addHeading(sample);
            log.addData(sample);
            log.addData(new Sample { Id = 8, Rate = 2f, Bins = new[] { 6, 7, 8 }, Ratio = 1 });
            Assert.True(log.isOpen());
            log.close();
            Assert.False(log.isOpen());

            var file = Assert.Single(Directory.GetFiles(Path.Combine(_root, "DataLog"), "run_*.csv"));
            Assert.Equal(new[] { "Id,Rate,Bins[0],Bins[1],Bins[2],Ratio", "7,1.5,3,4,5,0.25", "8,2,6,7,8,1" }, File.ReadAllLines(file));
        }

        [Fact]
        public void DataLog_StringsDecimalsDatesNullsAndEmptyTypes_AreWrittenAsTheirValues()
        {
            var log = new DataLog(_root, "mixed");
            log.open();
            var when = new DateTime(2026, 12, 18, 15, 30, 0);
            var row = new Mixed { Name = "Widget", Price = 2.50m, When = when, Tags = new[] { "a", null } };
            log.addHeading(row);
            log.addData(row);
            log.close();

            var file = Assert.Single(Directory.GetFiles(Path.Combine(_root, "DataLog"), "mixed_*.csv"));
            // The expected line formats the DateTime with its own ToString, so it matches whatever
            // culture the test runs in; the decimal keeps its trailing zero as 2.50.
            Assert.Equal(new[] { "Name,Price,When,Tags[0],Tags[1]", "Widget,2.50," + when + ",a," }, File.ReadAllLines(file));
        }

        [Fact]
        public void DataLog_ClearAfterOpeningInAFolder_EmptiesThatFile()
        {
            var log = new DataLog();
            // This overload writes the named file directly in the given folder; after clear, only
            // the row added afterwards remains.
            log.open(_root, "combo.csv", false);
            log.addData(new Settings { Count = 1 });
            log.clear();
            log.addData(new Settings { Count = 2 });
            log.close();

            Assert.Equal(new[] { "2,0,0,0" }, File.ReadAllLines(Path.Combine(_root, "combo.csv")));
        }

        [Fact]
        public void IniFile_WritesAndReadsTypedItemsArraysAndStructs()
        {
            var ini = new IniFile(Path.Combine(_root, "settings.ini"));
            ini.WriteDataItem("Options", "Distance", 900u);
            ini.WriteDataItem("Options", "Enabled", true);
            ini.WriteDataArray("Options", "Spads", new[] { 1, 22, 333 });
            ini.WriteData("Options", "Mask", "0A ff 10");
            ini.WriteData("Tuning", new Settings { Count = -3, Height = 140, Gain = 2.5f, Scale = 0.125 });

            uint distance = 0;
            bool enabled = false;
            // The two-element array takes only the first two of the three stored values, so the
            // array's length sets how many are read.
            var spads = new int[2];
            var mask = new int[3];
            var settings = new Settings();
            Assert.True(ini.ReadDataItem("Options", "Distance", ref distance));
            Assert.True(ini.ReadDataItem("Options", "Enabled", ref enabled));
            Assert.True(ini.ReadDataArray("Options", "Spads", ref spads));
            // The hex reader accepts both upper and lower case, parsing "0A ff 10" into 10, 255
            // and 16.
            Assert.True(ini.ReadDataArrayHex("Options", "Mask", ref mask));
            Assert.True(ini.ReadDataStruct("Tuning", ref settings));

            Assert.Equal((900u, true), (distance, enabled));
            Assert.Equal(new[] { 1, 22 }, spads);
            Assert.Equal(new[] { 10, 255, 16 }, mask);
            Assert.Equal(new Settings { Count = -3, Height = 140, Gain = 2.5f, Scale = 0.125 }, settings);
        }

        [Fact]
        public void IniFile_MissingValues_FailReadsButLeaveReadDataItem2sValue()
        {
            var ini = new IniFile(Path.Combine(_root, "absent.ini"));
            uint value = 5;

            // A missing key makes IniReadValue throw Error<IniFile.ErrorCode> with ReadError, and
            // ReadDataItem throws a plain Exception, while ReadDataItem2 returns true and leaves
            // the value at 5.
            var ex = Assert.Throws<Error<IniFile.ErrorCode>>(() => ini.IniReadValue("Options", "Distance"));
            Assert.Equal(IniFile.ErrorCode.ReadError, ex.Code);
            Assert.Throws<Exception>(() => ini.ReadDataItem("Options", "Distance", ref value));
            Assert.True(ini.ReadDataItem2("Options", "Distance", ref value));
            Assert.Equal(5u, value);
        }

        [Fact]
        public void IniFile_WriteThatFails_DoesNotThrow_SoTheSettingsStillStart()
        {
            var ini = new IniFile(Path.Combine(_root, "no", "such", "folder.ini"));

            // Writing into a folder that does not exist returns quietly and creates no file.
            ini.IniWriteValue("Options", "Distance", "1");
            Assert.False(File.Exists(ini.path));
        }
    }
}
