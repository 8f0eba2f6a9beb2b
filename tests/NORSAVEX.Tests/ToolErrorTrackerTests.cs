/*
 * Tests the shared ToolErrorTracker.Current instance. Each firmware result maps to an exit code,
 * which becomes FinalResult and is copied to Environment.ExitCode; each test resets that to 0
 * afterwards. A success result is not recorded and leaves the earlier final result in place.
 */
using NORSAVEX.Model;
using NORSAVEX.Utility;
using System;
using Xunit;

namespace NORSAVEX.Tests
{
    public class ToolErrorTrackerTests
    {
        [Theory]
        [InlineData(ZALRARIO_RESULT.ZALRARIO_RESULT_DEVICE_DRIVER_OUT_OF_DATE, UpdateCapacityExitCode.OUTOFDATE_PACKAGE)]
        [InlineData(ZALRARIO_RESULT.ZALRARIO_RESULT_DEVICE_NOT_CONNECTED, UpdateCapacityExitCode.ERROR_CANNOT_CONNECT_DEVICE)]
        [InlineData(ZALRARIO_RESULT.ZALRARIO_RESULT_TIMEOUT, UpdateCapacityExitCode.ERROR_FAILED)]
        [InlineData(ZALRARIO_RESULT.ZALRARIO_RESULT_VERSION_UNAVAILABLE, UpdateCapacityExitCode.ERROR_FAILED)]
        [InlineData(ZALRARIO_RESULT.UNKNOWN, UpdateCapacityExitCode.UNKNOWN)]
        public void FirmwareResult_GivesTheExitCode(ZALRARIO_RESULT result, UpdateCapacityExitCode exitCode)
        {
            // The text of ToString must include the calling test method's name.
            ToolErrorTracker.Current.AddError(result, "test");

            Assert.Equal(exitCode, ToolErrorTracker.Current.FinalResult);
            Assert.Equal((int)exitCode, Environment.ExitCode);
            Assert.Contains(nameof(FirmwareResult_GivesTheExitCode), ToolErrorTracker.Current.ToString());
            // Resets the exit code so it does not leak into other tests or the test process's
            // exit.
            Environment.ExitCode = 0;
        }

        [Fact]
        public void Success_IsNotRecorded()
        {
            ToolErrorTracker.Current.AddError(UpdateCapacityExitCode.ERROR_WRONG_DLL_PACKAGE);
            var count = ToolErrorTracker.Current.GetHistory().Count;

            // A success-with-reboot result is not added to the history and does not replace the
            // earlier failure.
            ToolErrorTracker.Current.AddError(ZALRARIO_RESULT.ZALRARIO_RESULT_SUCCESS_REBOOT);

            Assert.Equal(count, ToolErrorTracker.Current.GetHistory().Count);
            Assert.Equal(UpdateCapacityExitCode.ERROR_WRONG_DLL_PACKAGE, ToolErrorTracker.Current.FinalResult);
            // 103 is ERROR_WRONG_DLL_PACKAGE as an integer, as this assertion requires.
            Assert.Equal(103, Environment.ExitCode);
            Environment.ExitCode = 0;
        }
    }
}
