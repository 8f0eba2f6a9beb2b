/*
 * Runs a RangeFinder in the background against a connected sensor and watches what it reports
 * through two registered delegates: commands go into one concurrent queue and sensor-present flags
 * into another. The test follows the order run, resume, pause, close, and after close it checks
 * that nothing more is reported.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;
using CMD = Calibration_Lib.DataSetting.CMD_TYPE;

namespace Calibration_Lib.Tests
{
    public class RangeFinderTests : IDisposable
    {
        private readonly ComboFixture _fixture = new ComboFixture();

        public void Dispose() => _fixture.Dispose();

        /// <summary>
        /// Polls up to 50 times at 100 ms, about five seconds, then asserts once more, so a timeout
        /// fails on the condition's final value.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void RangeFinder_PausedForwardsQueuedCommands_ResumedForwardsRanging_AndReportsTheSensor()
        {
            _fixture.Sensor.DistanceMm = 333;
            var combo = new ComboDataSetting();
            combo.Init();
            combo.CreateOutputFile();
            var commands = new ConcurrentQueue<CMD>();
            var sensorStates = new ConcurrentQueue<bool>();
            var finder = new RangeFinder();
            finder.RegisterDelegates(commands.Enqueue, sensorStates.Enqueue);

            finder.run();
            try
            {
                // While paused, the finder first reports the sensor present and CMD_INVALID, then
                // passes on the reset that RunCommand starts.
                WaitFor(() => sensorStates.Contains(true) && commands.Contains(CMD.CMD_INVALID));
                combo.RunCommand(CMD.CMD_RESET);
                WaitFor(() => commands.Contains(CMD.CMD_RESET));

                finder.resume();
                WaitFor(() => commands.Contains(CMD.CMD_RANGING));
                Assert.Equal(333u, combo.RangingDistance);

                // While resumed, a command such as xtalk is not forwarded, so the queue gains no
                // CMD_XTALK within 300 ms.
                combo.RunCommand(CMD.CMD_XTALK);
                Thread.Sleep(300);
                Assert.DoesNotContain(CMD.CMD_XTALK, commands);

                finder.pause();
                Windows7.Sensors.SensorManager.Disconnect(_fixture.Sensor);
                // The disconnect adds a second, false sensor state, so exactly two states are
                // expected.
                WaitFor(() => sensorStates.LastOrDefault() == false && sensorStates.Count == 2);
            }
            finally
            {
                finder.close();
            }
            // The count is taken after close and again 300 ms later; equal counts show that
            // reporting has stopped.
            var count = commands.Count;
            Thread.Sleep(300);
            Assert.Equal(count, commands.Count);
        }
    }
}
