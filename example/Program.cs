/*
 * Does the Crestron Home host's part for the hub driver: links it, prints what it reports, builds
 * a mode list for each cover it adds, and runs commands read from standard input, one a line.
 * Usage: host port token [-v]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;

/// <summary>
/// Host implements ICPLLCOwner, an interface with no members, so that one Host instance can be
/// handed as the owner of every mode list built in onAdd.
/// </summary>
internal class Host : ICPLLCOwner
{
    /// <summary>
    /// Holds one mode list per device ID, filled by onAdd and read by run through list(); every
    /// access takes a lock on the dictionary so the two never touch it at the same time.
    /// </summary>
    private static readonly Dictionary<string, CPLLCSDKDeviceListInterlock> lists = new Dictionary<string, CPLLCSDKDeviceListInterlock>();

    /// <summary>
    /// Returns 1 when host, port or token is missing, and 0 once input ends or "quit" is read.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length < 3) { Console.WriteLine("usage: host port token [-v]"); return 1; }
        string host = args[0];
        // int.Parse with the invariant culture throws FormatException for a port that is not a
        // whole number, which ends the program before any driver is made.
        int port = int.Parse(args[1], CultureInfo.InvariantCulture);
        string token = args[2];
        var owner = new Host();
        var driver = new SOLNOTECTaHoma();
        driver.onError = (x) => Console.WriteLine("error: " + x);
        driver.onInvalidToken = () => Console.WriteLine("invalid token");
        driver.onInvalidIP = () => Console.WriteLine("invalid IP");
        driver.onBegin = () => Console.WriteLine("begin");
        driver.onEnd = () => Console.WriteLine("end");
        driver.onUpdate = (x) => Console.WriteLine("update: " + x);
        // The cast throws for an added device that is not a SOLNOTECListButtonsDevice, and a
        // second add with the same ID replaces the list, dropping the mode set on the old one.
        driver.onAdd = (x) =>
        {
            Console.WriteLine("add: " + x);
            lock (lists) { lists[x.ID] = new CPLLCSDKDeviceListInterlock(owner, (SOLNOTECListButtonsDevice)x, "Mode"); }
        };
        // The flag is searched in the whole argument array, so "-v" counts wherever it appears.
        if (args.Contains("-v"))
        {
            driver.setConsole((x) => Console.WriteLine("console: " + x));
            driver.onException = (x, e) => Console.WriteLine("exception: " + x + ": " + e.Message);
        }
        using (var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECTaHoma).Assembly, "TaHoma", false))
        {
            debug.onChanged = (x) => Console.WriteLine("debug: " + x);
            debug.Start();
            Console.WriteLine("firmware: " + SOLNOTECHomeVersion.version() + ", at least 1.500: " + SOLNOTECHomeVersion.atLeast(1, 500));
            Console.WriteLine("link: " + driver.Link(host, port, token) + " " + driver);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // At most two parts come back, the command and the rest of the line, which run
                // trims again before splitting off a value.
                string[] word = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (word.Length == 0) { continue; }
                // Both "quit" and the end of input leave the loop, so the debug switch and then
                // the driver are always disposed.
                if (word[0] == "quit") { break; }
                run(driver, word, host, port, token);
            }
        }
        driver.Dispose();
        return 0;
    }

    /// <summary>
    /// Driver-wide commands are answered first; any other word must name a cover action, with or
    /// without a value.
    /// </summary>
    private static void run(SOLNOTECTaHoma driver, string[] word, string host, int port, string token)
    {
        switch (word[0])
        {
            case "list":
                Console.WriteLine(driver);
                // list(x) expects each cover to have passed through onAdd, since the dictionary
                // indexer throws KeyNotFoundException for an unknown ID.
                foreach (TaHomaCover x in driver.Covers) { Console.WriteLine(x + " mode=" + list(x).Current); }
                return;
            // checkLogin can return null, which is printed as "no answer".
            case "login": Console.WriteLine("login: " + (driver.checkLogin(host, port, token)?.ToString() ?? "no answer")); return;
            case "unlink": driver.UnLink(); return;
            case "link": Console.WriteLine("link: " + driver.Link(host, port, token) + " " + driver); return;
        }
        var actions = new Dictionary<string, Action<TaHomaCover>>
        {
            ["open"] = (x) => x.setOpen(), ["close"] = (x) => x.setClose(), ["stop"] = (x) => x.setStop(),
            ["favorite"] = (x) => x.setFavorite(), ["tiltopen"] = (x) => x.setTiltOpen(), ["tiltclose"] = (x) => x.setTiltClose(),
        };
        var valued = new Dictionary<string, Action<TaHomaCover, string>>
        {
            ["position"] = (x, v) => x.setPosition(double.Parse(v, CultureInfo.InvariantCulture)),
            ["tilt"] = (x, v) => x.setTiltPosition(double.Parse(v, CultureInfo.InvariantCulture)),
            ["mode"] = (x, v) => list(x).setMode(v),
        };
        if (!actions.ContainsKey(word[0]) && !valued.ContainsKey(word[0])) { Console.WriteLine("unknown command: " + word[0]); return; }
        // A value comes last, so a cover name with spaces is everything between the command and it.
        string name = word.Length > 1 ? word[1].Trim() : string.Empty;
        string value = null;
        if (valued.ContainsKey(word[0]))
        {
            // For "position Living room 40" the rest is "Living room 40", the last space splits it
            // into name "Living room" and value "40"; "position 40" has no space left and is
            // refused.
            int cut = name.LastIndexOf(' ');
            if (cut < 0) { Console.WriteLine("missing value: " + word[0] + " NAME VALUE"); return; }
            value = name.Substring(cut + 1);
            name = name.Substring(0, cut);
        }
        // Names match without regard to case, and the first cover in Covers wins when two share a
        // name.
        TaHomaCover cover = driver.Covers.FirstOrDefault((x) => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (cover == null) { Console.WriteLine("unknown cover: " + name); return; }
        // A value that double.Parse cannot read throws FormatException out of run and Main.
        if (value == null) { actions[word[0]](cover); } else { valued[word[0]](cover, value); }
    }

    private static CPLLCSDKDeviceListInterlock list(TaHomaCover cover)
    {
        lock (lists) { return lists[cover.ID]; }
    }
}
