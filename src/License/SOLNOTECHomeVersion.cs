/*
 * Reads the processor firmware version once through the console version command and caches it for
 * the rest of the program. Both public methods take the same lock and call _cachedVersion, which
 * returns at once when a version is held and otherwise tries the command again. After three
 * attempts, further tries are limited to one per 60000 milliseconds of Environment.TickCount.
 * _runMatch pulls the version text and its first two numbers from the reply, and atLeast compares
 * those numbers.
 */
namespace SOLNOTEC.License
{
    using System;
    using System.Text.RegularExpressions;
    using Crestron.SimplSharp;

    /// <summary>
    /// Provides meta-data to say what processor firmware we're running on
    /// </summary>
    public static class SOLNOTECHomeVersion
    {
        public static Action<string>            onConsole;
        public static Action<string, Exception> onException;

        /// <summary>
        /// Numbers parsed from the version text; they are only meaningful once m_Version is set.
        /// </summary>
        static int      major;
        static int      minor;
        /// <summary>
        /// Counts read attempts; from the third one on, further attempts are spaced out.
        /// </summary>
        static int      attempts;
        static int      lastAttempt;

        /// <summary>
        /// Accessed by locking during method calls.
        /// </summary>
        static readonly object  _lock       = new object();
        /// <summary>
        /// Stays empty until a read succeeds, and both public methods take that to mean the version
        /// is unknown.
        /// </summary>
        static          string  m_Version   = "";

        /// <summary>
        /// Gets the Version string of registered Home firmware
        /// </summary>
        /// <returns>Version string, or empty if it is not yet known</returns>
        public static string version()
        {
            onConsole?.Invoke($"Check version as string");

            lock (_lock)
            {
                _cachedVersion();
                return m_Version;
            }
        }

        /// <summary>
        /// Is the registered Home firmware at least the given major/minor revision
        /// </summary>
        /// <param name="major">Minimum major revision of firmware</param>
        /// <param name="minor">Minimum minor revision number of firmware - usually <c>01</c></param>
        /// <returns> <c>true</c> if it is at least that version</returns>
        /// <param name="unknown">whether to return <c>true</c> if the version is not yet known</param>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke($"Check version > {major}.{minor}");

            lock (_lock)
            {
                _cachedVersion();
                if (m_Version == String.Empty)
                {
                    // While the version is unknown, the caller's unknown argument decides the
                    // answer.
                    return unknown;
                }

                // Compares major first, then minor: with firmware 1.503, atLeast(1, 500) is true
                // and atLeast(2, 0) is false.
                return SOLNOTECHomeVersion.major > major || (SOLNOTECHomeVersion.major == major && SOLNOTECHomeVersion.minor >= minor);
            }
        }
        
        /// <summary>
        /// Read the firmware version into major and minor if it hasn't been done already
        /// </summary>
        static void _cachedVersion()
        {
            if (m_Version != String.Empty) return;

            // TickCount counts milliseconds, so after three attempts the command is sent at most
            // once a minute while reads keep failing.
            if (attempts >= 3 && Environment.TickCount - lastAttempt < 60000) return;
            
            attempts++;
            lastAttempt = Environment.TickCount;

            onConsole?.Invoke($"Reading from firmware #{attempts}");

            try
            {
                string  response     = String.Empty;
                // The reply text is parsed whether or not the call reports success; deviceOnline
                // is only logged.
                bool    deviceOnline = CrestronConsole.SendControlSystemCommand("version",ref response);

                var     match        = _runMatch(response);

                onConsole?.Invoke($"deviceOnline={deviceOnline}, OK={match.Success}");

                // A reply without a recognised version leaves the cache empty, so a later call
                // tries again.
                if (!match.Success)
                {
                    return;
                }

                // Group 1 is the whole version text and groups 2 and 3 are its first two numbers,
                // so "version: 1.503.0070" gives major 1 and minor 503.
                major     = Int32 .Parse(match.Groups[2].Value);
                minor     = Int32 .Parse(match.Groups[3].Value);
                m_Version = match.Groups[1].Value;
            }
            catch (Exception e)
            {
                // Errors are reported and leave the version unknown.
                onException?.Invoke("Reading firmware", e);
            }
        }

        /// <summary>
        /// Matches the firmware version in the console response against the known header patterns
        /// </summary>
        /// <param name="response">Console command response</param>
        /// <returns>A <c>Match</c> object for this version</returns>
        private static Match _runMatch(string response)
        {
            onConsole?.Invoke("Matching firmware version");

            Match match = Match.Empty;

            // The longer system version header is tried first, and the plain header is the
            // fallback.
            foreach (string headerPattern in new string [] { @"system version: ", @"version: " })
            {
                // The version must start with 1 and have at least a second number. Any further
                // dotted numbers stay in the version text but are not parsed.
                match = Regex.Match(response ?? String.Empty, Regex.Escape(headerPattern) + @"((1)\.([0-9]+)(\.[0-9]+)*)");
                if (match.Success)
                {
                    break;
                }
            }

            return match;
        }
    }
}
