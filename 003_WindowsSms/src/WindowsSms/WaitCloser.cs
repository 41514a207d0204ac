using System.Threading;
using System.Windows.Forms;

namespace WindowsSms
{
    /// <summary>
    /// Polls the condition on its own thread every 1.5 seconds until it holds or Cancel is called.
    /// When it holds, the continuation runs once on cSync's thread.
    /// </summary>
    class WaitCloser
    {
        WaitCondition waitCondition;
        Continue cont;
        volatile bool canceled;
        AutoResetEvent ev;
        Control cSync;
        public WaitCloser(Control cSync, WaitCondition wc, Continue ct)
        {
            this.cSync = cSync;
            this.cont = ct;
            this.waitCondition = wc;
            this.canceled = false;
            this.ev = new AutoResetEvent(false);
            Thread t = new Thread(MainProc);
            t.Start();
        }
        public void Cancel()
        {
            this.canceled = true;
            // Wakes the waiting thread so that cancelling takes effect at once, not after up to
            // 1500 ms.
            ev.Set();
        }
        private void MainProc()
        {
            while (!this.canceled)
            {
                if (waitCondition())
                {
                    // Set before invoking, so the loop ends after one continuation.
                    canceled = true;
                    // A disposed control is not invoked on; polling still stops.
                    if (!cSync.IsDisposed)
                    {
                        cSync.Invoke(cont);
                    }
                }
                else
                {
                    ev.WaitOne(1500);
                }
            }
        }
    }
}
