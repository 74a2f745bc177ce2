/*
 * Wraps a System.Timers.Timer that calls the handler given at construction, on a thread-pool
 * thread, each time the interval elapses. The timer starts disabled; start or setEnabled(true)
 * turns it on, and stop or setEnabled(false) turns it off.
 */
using System.Timers;

namespace SHL7MessageConfirmationMessageManagement
{
    class SHL7MessageConfirmationDownloadControler
    {
        private Timer clock = null;

        public SHL7MessageConfirmationDownloadControler(ElapsedEventHandler eventHandler)
        {
            this.clock = new Timer();
            this.clock.Enabled = false;
            this.clock.Elapsed += eventHandler;
        }
        
        public void setInterval(double interval)
        {
            // The interval is in milliseconds; Timer throws ArgumentException for zero or negative
            // values.
            this.clock.Interval = interval;
        }

        public double getInterval()
        {
            return this.clock.Interval;
        }
        public void stop()
        {
            this.clock.Stop();
        }

        public void start()
        {
            this.clock.Start();
        }

        public void setEnabled(bool enabled)
        {
            this.clock.Enabled = enabled;
        }

        public bool isEnabled()
        {
            return this.clock.Enabled;
        }
    }
}
