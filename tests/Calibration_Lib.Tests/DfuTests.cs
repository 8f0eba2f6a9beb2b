/*
 * Tests ComboDataSetting's DFU paths against the flash image file named by DFU_FLASH_IMAGE, with
 * no sensor connected. WriteFlash fills 0x8000 + 8192 bytes with 0xFF and places 0xA0 marker words
 * and int32 values at set offsets in the calibration area that starts at offset 0x8000. GetLogData
 * reads that area into datalog.csv, dumping it to dump.txt when a marker is missing, and the
 * image's .log file lists each DFU operation in order. UpgradeFw writes a firmware file into the
 * image and then leaves DFU.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Calibration_Lib.Tests
{
    public class DfuTests : IDisposable
    {
        private readonly ComboFixture _fixture = new ComboFixture(connect: false);
        private readonly string _image;

        public DfuTests()
        {
            _image = Path.Combine(_fixture.Root, "flash.bin");
            // The variable is set before any ComboDataSetting is built; when no image file exists,
            // GetLogData and UpgradeFw return 1.
            Environment.SetEnvironmentVariable("DFU_FLASH_IMAGE", _image);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DFU_FLASH_IMAGE", null);
            _fixture.Dispose();
        }

        private static void PutInts(byte[] flash, int at, params int[] values)
        {
            for (int k = 0; k < values.Length; k++)
                BitConverter.GetBytes(values[k]).CopyTo(flash, at + 4 * k);
        }

        /// <summary>A flash image whose calibration area (0x08008000) holds the three marked records.</summary>
        private void WriteFlash(bool withRefSpadMarker = true)
        {
            var flash = Enumerable.Repeat((byte)0xFF, 0x8000 + 8192).ToArray();
            const int area = 0x8000;
            // Leaving out the 1024 marker leaves the first record unmarked, which is what makes
            // the data incomplete.
            foreach (var marker in withRefSpadMarker ? new[] { 1024, 2048, 3072 } : new[] { 2048, 3072 })
                for (int k = 0; k < 4; k++)
                    flash[area + marker + k] = 0xA0;
            // The values sit 40 bytes past the 1024 marker, 20 past the 2048 marker and 68 past
            // the 3072 marker.
            PutInts(flash, area + 1064, 1, 2, 3, 4, 5, 6, 7, 8, 9);
            PutInts(flash, area + 2068, 11, -12, 13, 14);
            PutInts(flash, area + 3140, Enumerable.Range(100, 16).ToArray());
            File.WriteAllBytes(_image, flash);
        }

        [Fact]
        public void GetLogData_ReadsTheCalibrationAreaThroughDfu_IntoTheDataLog()
        {
            WriteFlash();
            var combo = new ComboDataSetting();

            Assert.Equal(0, combo.GetLogData());

            var csv = File.ReadAllLines(Path.Combine(combo.DataPath, "datalog.csv"));
            Assert.StartsWith("global_config__spad_enables_ref_0,", csv[0]);
            Assert.Contains("bin_data[11],zero_distance_phase", csv[0]);
            // The expected row is the 9, then 4, then 16 values in flash order, 29 columns in all.
            Assert.Equal("1,2,3,4,5,6,7,8,9,11,-12,13,14,100,101,102,103,104,105,106,107,108,109,110,111,112,113,114,115", csv[1]);
            Assert.False(File.Exists(Path.Combine(combo.DataPath, "dump.txt")));
            // The area is fetched by setting address 0x08008000 and issuing UPLOAD blocks 2 to 4;
            // DFU is then left and closed.
            Assert.Equal(new[] { "OPEN", "SET_ADDRESS 08008000", "UPLOAD 2", "UPLOAD 3", "UPLOAD 4", "LEAVE", "CLOSE" },
                File.ReadAllLines(_image + ".log"));
        }

        [Fact]
        public void GetLogData_DumpsTheArea_WhenTheDataIsNotWhole()
        {
            WriteFlash(withRefSpadMarker: false);
            var combo = new ComboDataSetting();

            Assert.Equal(0, combo.GetLogData());

            var dump = File.ReadAllLines(Path.Combine(combo.DataPath, "dump.txt"));
            Assert.Equal((4096 + 2048) / 16, dump.Length);
            Assert.Equal("08008800: A0 A0 A0 A0 FF FF FF FF FF FF FF FF FF FF FF FF", dump[0x80]);
        }

        [Fact]
        public void GetLogDataAndUpgradeFw_WithoutADfuDevice_ReturnOne()
        {
            var combo = new ComboDataSetting();

            Assert.Equal(1, combo.GetLogData());
            Assert.Equal(1, combo.UpgradeFw("firmware.bin"));
        }

        [Fact]
        public void UpgradeFw_RunsDfuSeCommandOnTheFile_ThenLeavesDfu()
        {
            WriteFlash();
            var firmware = Path.Combine(_fixture.Root, "firmware.bin");
            File.WriteAllBytes(firmware, new byte[] { 0x12, 0x34, 0x56 });
            var saved = Environment.CurrentDirectory;
            // The current directory is the folder named by STUBS_BIN only for the UpgradeFw call,
            // and the finally block restores it even if the call fails.
            Environment.CurrentDirectory = Environment.GetEnvironmentVariable("STUBS_BIN");
            try
            {
                Assert.Equal(0, new ComboDataSetting().UpgradeFw(firmware));
            }
            finally
            {
                Environment.CurrentDirectory = saved;
            }

            // The three firmware bytes overwrite the start of the image, and the fourth byte keeps
            // its 0xFF fill.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0xFF }, File.ReadAllBytes(_image).Take(4));
            Assert.Equal(new[] { "OPEN", "LEAVE", "CLOSE" }, File.ReadAllLines(_image + ".log"));
        }
    }
}
