/*
 * Polls the shared DataSetting every 100 ms on a background thread and forwards changes to two
 * registered callbacks. The run method starts the loop, close stops it and waits for it, and pause
 * and resume switch what each pass forwards: ranging results, or the next queued command. The
 * callbacks start as no-ops until RegisterDelegates replaces them, and they are always invoked on
 * the worker thread, not the caller's.
 */
using System.Threading;

namespace Calibration_Lib
{
    public delegate void DisplayRangeDataDelegate(DataSetting.CMD_TYPE cmd_type);
    public delegate void SensorUpdateDelegate(bool bDetected);

    public class RangeFinder
    {
        /// <summary>
        /// Shared instance handed out by GetRangeFinder, created on first request.
        /// </summary>
        private static RangeFinder m_rangeFinderCache;
        /// <summary>
        /// Loop condition for RangeThread; run sets it and close clears it.
        /// </summary>
        private bool m_threadRunning = false;
        private bool m_ranging = false;
        private DataSetting m_DataSet;
        private Thread m_mainRangeThread;
        private DisplayRangeDataDelegate displayData;
        private SensorUpdateDelegate sensorUpdate;
        /// <summary>
        /// Last sensor state passed to sensorUpdate; it starts false, so no callback fires until a
        /// sensor is first detected.
        /// </summary>
        private bool m_sensorDetected;

        public static RangeFinder GetRangeFinder()
        {
            if (m_rangeFinderCache == null)
            {
                m_rangeFinderCache = new RangeFinder();
            }
            return m_rangeFinderCache;

        }

        public RangeFinder()
        {
            displayData = new DisplayRangeDataDelegate(displayDataDummy);
            sensorUpdate = new SensorUpdateDelegate(sensorUpdateDummy);
            m_mainRangeThread = new Thread(new ThreadStart(RangeThread));
            m_mainRangeThread.Priority = ThreadPriority.Highest;
            m_mainRangeThread.SetApartmentState(ApartmentState.STA);
            m_sensorDetected = false;
        }

        /// <summary>
        /// A null argument keeps the current delegate, so a caller can replace one callback and
        /// leave the other alone.
        /// </summary>
        public void RegisterDelegates(DisplayRangeDataDelegate displayDel, SensorUpdateDelegate sensorUpdate)
        {
            if (displayDel != null)
                displayData = displayDel;
            if (sensorUpdate != null)
                this.sensorUpdate = sensorUpdate;
        }
        public void RangeThread()
        {
            while (m_threadRunning)
            {
                // Fetched again on every pass, and a null result skips the pass without ending the
                // loop.
                m_DataSet = DataSetting.GetDataSetting();
                if (m_DataSet != null)
                {

                    // display sensor status only when status is changed to avoid flickering
                    if (m_DataSet.SensorDetected != m_sensorDetected)
                    {
                        m_sensorDetected = m_DataSet.SensorDetected;
                        sensorUpdate(m_sensorDetected);
                    }

                    // While ranging, displayData is called only when GetRangingData returns 0, and
                    // the command queue is left untouched.
                    if (m_ranging)
                    {
                        // when ranging, only Ranging commands will be sent and changed
                        if (m_DataSet.GetRangingData() == 0)
                            displayData(DataSetting.CMD_TYPE.CMD_RANGING);
                    }
                    else
                    {
                        // get command queue
                        DataSetting.CMD_TYPE cmd = m_DataSet.PostCommand();
                        // Whatever PostCommand returns is forwarded every pass, so the callback
                        // receives a value ten times a second.
                        displayData(cmd);
                    }
                }
                // Sets the poll rate, and bounds how long close waits after clearing the flag.
                Thread.Sleep(100);
            }
        }

        public void run()
        {
            // Ignored while already running, so a second call never starts a second loop.
            if (!m_threadRunning)
            {
                m_threadRunning = true;

                // If the old thread is still alive, setting the flag alone keeps that thread
                // looping, and no new one is made.
                if (!m_mainRangeThread.IsAlive)
                {
                    m_mainRangeThread = new Thread(new ThreadStart(RangeThread));
                    m_mainRangeThread.Priority = ThreadPriority.Highest;
                    m_mainRangeThread.SetApartmentState(ApartmentState.STA);
                    m_mainRangeThread.Start();
                }
            }
        }
        /// <summary>
        /// Blocks the caller until the current pass and its callbacks finish, so it must not be
        /// called from inside a callback, where Join would wait on its own thread.
        /// </summary>
        public void close()
        {
            m_threadRunning = false;

            if (m_mainRangeThread != null)
            {
                if (m_mainRangeThread.IsAlive)
                {
                    m_mainRangeThread.Join();
                }
            }
        }
        /// <summary>
        /// Takes effect on the next pass of the loop.
        /// </summary>
        public void resume()
        {
            m_ranging = true;
        }
        public void pause()
        {
            m_ranging = false;
        }

        /// <summary>
        /// No-op default, so the loop can invoke the callback without a null check.
        /// </summary>
        private void displayDataDummy(DataSetting.CMD_TYPE cmd_type)
        {
        }

        private void sensorUpdateDummy(bool bDetected)
        {
        }
    }
}
