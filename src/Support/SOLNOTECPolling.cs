/*
 * Calls onTimedout every given number of seconds on a background thread until disposed; an
 * exception from onTimedout goes to onException and polling goes on.
 */
namespace SOLNOTEC.Support
{
    using System;
    using System.Threading;

    public class SOLNOTECPolling : IDisposable
    {
        public bool lowPriority;
        public Action<string, Exception> onException;
        public Action onTimedout;

        private readonly ManualResetEventSlim stopped = new ManualResetEventSlim(false);

        public void Start(int seconds)
        {
            var thread = new Thread(() => run(seconds)) { IsBackground = true, Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal };
            thread.Start();
        }

        private void run(int seconds)
        {
            while (!stopped.Wait(TimeSpan.FromSeconds(seconds)))
            {
                try { onTimedout?.Invoke(); }
                catch (Exception e) { onException?.Invoke("Polling", e); }
            }
        }

        public void Dispose()
        {
            stopped.Set();
        }
    }
}
