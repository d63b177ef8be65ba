/*
 * While started, Log hands each message to displayMessage; while stopped, messages are dropped.
 */
namespace SOLNOTEC.Support
{
    using System;

    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        private volatile bool isStarted = false;

        public void Start()
        {
            isStarted = true;
        }

        public void Stop()
        {
            isStarted = false;
        }

        public void Log(string message)
        {
            if (isStarted) { displayMessage?.Invoke(message); }
        }
    }
}
