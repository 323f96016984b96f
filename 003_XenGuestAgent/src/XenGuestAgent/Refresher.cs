/*
 * A timer-driven ticker that calls every OnRefresh subscriber once at Start and then every
 * RefreshTime milliseconds, each call made on a timer thread. One mutex serializes the ticks, so a
 * tick never overlaps a handler that is still running. Stop disables the timer and then briefly
 * takes the same mutex, so it returns only after any tick already inside Refresh has finished.
 * Start can be called again after Stop, or while running, which restarts the schedule.
 */
using System;
using System.Threading;
using Diag = System.Diagnostics;

using System.ServiceProcess;
namespace XenGuestAgent
{
    class Refresher
    {
        public delegate void RefreshCallback();
        public event RefreshCallback OnRefresh;
        /// <summary>
        /// The period in milliseconds, 4.5 seconds, which is also used as the delay before the
        /// first timed tick.
        /// </summary>
        private const Int32 RefreshTime = 4500;

        private Mutex mutex;
        private Timer timer;

        /// <summary>
        /// Create a Refresher object.
        /// </summary>
        public Refresher()
        {
            mutex = new Mutex();
            // The timer is created disabled and fires only after Start calls Change.
            timer = new Timer(Refresh);
        }

        /// <summary>
        /// Start refreshing information every RefreshTime milliseconds.
        /// </summary>
        public void Start()
        {
            try
            {
                // Runs one refresh right away on the caller's thread, before any timed tick.
                Refresh(null);
                // Due time equals the period, so after the immediate call the next tick comes 4500
                // ms later and then every 4500 ms.
                timer.Change(RefreshTime, RefreshTime);
            }
            catch (Exception e)
            {
                if (TraceLevel.Error)
                    Diag.Trace.WriteLine("Refresher.Start Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Synchronously stop refreshing data.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Stop the timer. It may still fire though...
                timer.Change(Timeout.Infinite, Timeout.Infinite);

                // Ensure there are no more callbacks queued up.
                mutex.WaitOne();
                // The mutex is released at once, so taking it serves only as a barrier that waits
                // for a running Refresh.
                mutex.ReleaseMutex();
            }
            catch (Exception e)
            {
                if (TraceLevel.Error)
                    Diag.Trace.WriteLine("Refresher.Stop Exception: " + e.ToString());
            }
        }

        private void Refresh(object state)
        {
            try
            {
                // A tick that fires while a slow handler is still running blocks here until that
                // handler finishes.
                mutex.WaitOne();

                if (OnRefresh != null)
                    OnRefresh();
            }
            catch (Exception e)
            {
                if (TraceLevel.Error)
                    Diag.Trace.WriteLine("Refresher.Refresh Exception: " + e.ToString());
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
    }
}
