using System.Diagnostics;

namespace Win32
{
    /// <summary>
    /// Measures the time between Start and Stop; Duration is in seconds.
    /// </summary>
    public class HiPerfTimer
    {
        private Stopwatch watch = new Stopwatch();

        public void Start()
        {
            watch.Reset();
            watch.Start();
        }

        public void Stop()
        {
            watch.Stop();
        }

        public double Duration
        {
            get { return watch.Elapsed.TotalSeconds; }
        }
    }
}
