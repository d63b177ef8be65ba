namespace SOLNOTEC.License
{
    using System;
    using System.Reflection;
    using Crestron.SimplSharp;
    using SOLNOTEC.Support;

    /// <summary>
    /// Object/class wrapper to provide common debug log/trace/console code across all SOLNOTEC drivers
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable
    {
        /// <summary>
        /// Shown in messages when the assembly's version cannot be read.
        /// </summary>
        private const string UnknownVersion = "(unknown version)";
        private const string FlagFolder     = @"\user\debug";

        /// <summary>
        /// Raised with the new setting each time the combined debug state changes.
        /// </summary>
        public Action<bool>      onChanged;
        public Action<string, Exception> onException;
        public Action<string>    onConsole;
        /// <summary>
        /// Optional extra source of the setting. Start reads it only once to decide whether to
        /// poll, so it must be assigned before Start.
        /// </summary>
        public Func<bool>        alsoOn;

        private bool          isOn_             = false;
        private Assembly      assemblyToWatch;
        private string        identityString;
        private SOLNOTECLogger   logger_           = new SOLNOTECLogger();
        private string        driverVersion_    = UnknownVersion;
        bool                  atStart;
        /// <summary>
        /// Guards the recompute-and-apply step in _libraryDebugFlagEvent, which both the file flag
        /// events and the poller can call.
        /// </summary>
        object                lockObj           = new object();

        SOLNOTECFileFlag         sharedFlag;
        SOLNOTECFileFlag         driverFlag;
        SOLNOTECPolling          pollingFlags;
        /// <summary>
        /// Last value returned by alsoOn, kept so that the poller reacts only to changes.
        /// </summary>
        bool                  libraryFlagStatus;
        /// <summary>
        /// Set by Dispose; the event handlers check it and do nothing afterwards.
        /// </summary>
        bool                  isDisposed        = false;

    /// <summary>
    /// Logger for this object - if you want to log things that are subject to the debug switch
    /// </summary>
    public SOLNOTECLogger Logger => logger_;

        /// <summary>
        /// Whether debug is active
        /// </summary>
        public bool    isOn => isOn_;

        /// <summary>
        /// Identifies driver to user during logging
        /// </summary>
        public string  driverVersion => driverVersion_;

        /// <summary>
        /// Create debug switch
        /// </summary>
        /// <param name="assembly">Assembly containing code <b>this switch is used</b></param>
        /// <param name="module">Prefix to use when writing messages to the console, if logging to console is enabled</param>
        /// <param name="atStart">Debug should start off on</param>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            assemblyToWatch = assembly;

            identityString = module;
            this.atStart   = atStart;

            isOn_ = atStart; // "at start" takes precedence at start

            // Starting on sets up the logger now, before Start is called.
            if (isOn)
            {
                enable();
            }
        }

        /// <summary>
        /// Start listening for debug flags & set the state accordingly
        /// </summary>
        public void Start()
        {
            string assemblyName = assemblyToWatch.GetName().Name;

            driverVersion_ = SOLNOTECLicenseFiles.driverVersion(assemblyToWatch);
            // An empty version string is replaced with the unknown-version text.
            if (driverVersion == String.Empty) driverVersion_ = UnknownVersion;
            
            onConsole?.Invoke($"Starting watching files. Driver name = {assemblyName}");

            if (atStart)
            { 
                // we must display this - otherwise how to user know driver verson if they don't have "watch file" set up at tstart ?
                CrestronConsole.PrintLine(identityString + " " + driverVersion + " (loaded with debug on)"); 
            }

            // One flag is named after the assembly and the other is shared under the name driver;
            // either one being set turns debug on.
            driverFlag = new SOLNOTECFileFlag(FlagFolder, assemblyName);
            sharedFlag = new SOLNOTECFileFlag(FlagFolder, "driver");

            // Both flags report changes and errors through the same handlers, so each change
            // triggers a full recompute.
            foreach (SOLNOTECFileFlag flag in new SOLNOTECFileFlag[] { driverFlag, sharedFlag } )
            {
                flag.onException = _exception;
                flag.onChanged   = _libraryDebugFlagEvent;
                flag.Start();
            }

            // Polling is set up only when an external source was supplied.
            if (alsoOn != null)
            {
                pollingFlags            = new SOLNOTECPolling();
                pollingFlags.lowPriority = false;
                pollingFlags.onException = _libraryDebugTimedEvent_Exception;
                pollingFlags.onTimedout  = _libraryDebugTimedEvent;
                pollingFlags.Start(30);

                // An immediate check applies the external setting without waiting for the first
                // poll.
                _libraryDebugTimedEvent();
            }
        }

        /// <summary>
        /// Polled debug on/off when external supply of debug flag is provided
        /// </summary>
        private void _libraryDebugTimedEvent()
        {
            if (isDisposed) return;

            bool is_on = false;

            try
            {
                // If alsoOn throws, the exception is reported and the result counts as off.
                is_on = alsoOn != null ? alsoOn() : false;
            }
            catch (Exception e)
            {
                onException?.Invoke("Checking externalFlag", e);
            }

            // Nothing happens unless the external value differs from the last one seen.
            if (is_on == libraryFlagStatus) return;

            libraryFlagStatus = is_on;

            _libraryDebugFlagEvent();
        }

        /// <summary>
        /// Allows a sub-class object to log messages
        /// </summary>
        /// <param name="message">Message to log</param>
        public void Log(string message)
        {
            Logger.Log(message);
        }
        
        /// <summary>
        /// Checks the log file presence/absence, decides what the debug setting should be, applies it then tells you
        /// </summary>
        private void _libraryDebugFlagEvent()
        {
            onConsole?.Invoke("Watching files, something changed");

            if (isDisposed) return;

            lock (lockObj)
            {
                bool    _newIsOn;

                // The result is recomputed from every source, so with atStart true debug always
                // stays on whatever the flags say.
                _newIsOn = atStart || libraryFlagStatus || (driverFlag?.isSet ?? false) || (sharedFlag?.isSet ?? false);

                // Returning here, inside the lock, skips onChanged when the result is unchanged.
                if (_newIsOn == isOn) return;

                CrestronConsole.PrintLine(identityString + " " + driverVersion + " debug " + (_newIsOn ? "on" : "off"));

                isOn_ = _newIsOn;
                // Switching on starts the logger and switching off stops it, so Log prints only
                // while debug is on.
                if ( isOn)
                {
                    enable();
                }
                else
                {
                    Logger.Stop();
                }
            }

            // onChanged runs after the lock is released, with the setting just applied.
            onChanged?.Invoke(isOn);
        }
        
        /// <summary>
        /// If debug is needed and has just been set - start logging and add a logger to deliver 'Display Message' console logs
        /// </summary>
        private void enable()
        {
            Logger.Start();

            // A display handler already set on the logger is kept. Only a missing one is filled
            // in, with console output prefixed by the module name.
            if (Logger.displayMessage == null)
            {
                Logger.displayMessage = _writeToLog;
            }
        }

        /// <summary>
        /// Relay exception to super-handler if they want to deal with it, or no-op if they don't
        /// </summary>
        /// <param name="reason">Free-text to place where exception was thrown</param>
        /// <param name="exception">Actual exception thrown</param>
        private void _exception(string reason, Exception exception)
        {
            onException?.Invoke(reason, exception);
        }

        /// <summary>
        /// Dispose pattern gets more complicated with sub-classing. Tidy-up mechanism, just in case ...
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("Disposing debug switch");
            // The flag is set first so that events arriving during teardown return early.
            isDisposed = true;
            pollingFlags?.Dispose();
            driverFlag?.Dispose();
            sharedFlag?.Dispose();
            Logger?.Stop();
        }

        // Pass-thru handlers

        private void _libraryDebugTimedEvent_Exception(string reason, Exception exception)
        {
            onException?.Invoke(reason, exception);
        }
        /// <summary>
        /// Adapts the file flag's change event, discarding its value, since the state is recomputed
        /// from all sources.
        /// </summary>
        private void _libraryDebugFlagEvent(bool x)
        {
            _libraryDebugFlagEvent();
        }
        private void _writeToLog(string message)
        {
            CrestronConsole.PrintLine(identityString + " " + message);
        }
    }
}
