/*
 * A flag that is set while a file of a given name exists in a folder. Start reads it and checks
 * it again every second, raising onChanged with the new value each time it changes.
 */
namespace SOLNOTEC.Support
{
    using System;
    using System.IO;

    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<string, Exception> onException;
        public Action<bool> onChanged;

        private readonly string path;
        private SOLNOTECTimer watch;
        private volatile bool isSet_;
        private volatile bool isDisposed = false;

        public bool isSet => isSet_;

        public SOLNOTECFileFlag(string folder, string name)
        {
            path = Path.Combine(folder, name);
        }

        public void Start()
        {
            // The flag starts unset, so a file already there is reported as a change.
            check();
            watch = new SOLNOTECTimer(check, 1, true, false);
        }

        private void check()
        {
            if (isDisposed) return;
            try
            {
                bool now = File.Exists(path);
                if (now == isSet_) return;
                isSet_ = now;
                onChanged?.Invoke(now);
            }
            catch (Exception e)
            {
                onException?.Invoke("Checking " + path, e);
            }
        }

        public void Dispose()
        {
            isDisposed = true;
            watch?.Dispose();
        }
    }
}
