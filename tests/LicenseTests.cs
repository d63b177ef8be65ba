using System;
using System.IO;
using System.Threading;
using SOLNOTEC.License;
using Xunit;

public class LicenseTests
{
    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, then checks once more so a late change
    /// still counts.
    /// </summary>
    private static bool waitFor(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++) { Thread.Sleep(100); }
        return done();
    }

    [Fact]
    public void DebugSwitchFollowsTheFlagFileNamedAfterTheAssembly()
    {
        var assembly = typeof(LicenseTests).Assembly;
        string flag = Path.Combine(@"\user\debug", assembly.GetName().Name);
        Directory.CreateDirectory(@"\user\debug");
        // Deleting any leftover flag first lets the switch start off.
        File.Delete(flag);
        bool? changed = null;
        string logged = null;
        using (var debug = new SOLNOTECDebugSwitch(assembly, "Test", false) { onChanged = (x) => changed = x })
        {
            debug.Logger.displayMessage = (x) => logged = x;
            debug.Start();
            Assert.False(debug.isOn);
            File.WriteAllText(flag, string.Empty);
            Assert.True(waitFor(() => changed == true));
            Assert.True(debug.isOn);
            debug.Log("on");
            Assert.Equal("on", logged);
            File.Delete(flag);
            Assert.True(waitFor(() => changed == false));
            Assert.False(debug.isOn);
            debug.Log("off");
            // Logging while off must not reach displayMessage, so logged still holds "on".
            Assert.Equal("on", logged);
        }
    }

    [Fact]
    public void DebugSwitchTakesAlsoOnAndReportsItsFailure()
    {
        // The Xunit assembly name is used, so the flag file from the test above plays no part.
        using (var debug = new SOLNOTECDebugSwitch(typeof(Xunit.Assert).Assembly, "Test", false) { alsoOn = () => true })
        {
            debug.Start();
            Assert.True(debug.isOn);
        }
        Exception thrown = null;
        using (var debug = new SOLNOTECDebugSwitch(typeof(Xunit.Assert).Assembly, "Test", false) { alsoOn = () => throw new InvalidOperationException() })
        {
            // A throwing alsoOn should leave the switch off and reach onException.
            debug.onException = (x, e) => thrown = e;
            debug.Start();
            Assert.False(debug.isOn);
            Assert.IsType<InvalidOperationException>(thrown);
        }
    }

    [Fact]
    public void HomeVersionIsReadFromTheConsoleAndCompared()
    {
        Environment.SetEnvironmentVariable("CRESTRON_VERSION", null);
        Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
        // With no version known, a true third argument makes atLeast succeed.
        Assert.True(SOLNOTECHomeVersion.atLeast(1, 0, true));
        Environment.SetEnvironmentVariable("CRESTRON_VERSION", "Console: system version: 1.503.0070 (build 7)");
        Assert.Equal("1.503.0070", SOLNOTECHomeVersion.version());
        // 1.503.0070 meets 1.503 and 0.900 but not 1.504 or 2.0.
        Assert.True(SOLNOTECHomeVersion.atLeast(1, 503));
        Assert.False(SOLNOTECHomeVersion.atLeast(1, 504));
        Assert.True(SOLNOTECHomeVersion.atLeast(0, 900));
        Assert.False(SOLNOTECHomeVersion.atLeast(2, 0));
    }
}
