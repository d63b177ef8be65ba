/*
 * One-shot or repeating timer over System.Threading.Timer; Dispose cancels it.
 */
namespace SOLNOTEC.Support
{
    using System;
    using System.Threading;

    public class SOLNOTECTimer : IDisposable
    {
        private readonly Timer timer;

        /// <param name="action">Work to run when the timer fires</param>
        /// <param name="seconds">Delay before the first run, and the period when repeating</param>
        /// <param name="repeat">Whether the action runs again every <c>seconds</c></param>
        /// <param name="immediately">Whether the first run comes at once instead of after the delay</param>
        public SOLNOTECTimer(Action action, int seconds, bool repeat, bool immediately)
        {
            TimeSpan period = TimeSpan.FromSeconds(seconds);
            timer = new Timer((x) => action(), null, immediately ? TimeSpan.Zero : period, repeat ? period : Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
