/*
 * Tests the TaHoma driver against a local port with nothing listening, and SOLNOTECHttp against an
 * HttpListener on the loopback address. The driver tests check what Link, checkLogin, UnLink and
 * Dispose report when the hub never answers. The HTTP test walks one client through success, a
 * 404, a refusal, silence and a bad base address, reading the last-call properties after each.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

public class DriverTests
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which is released again, so a later connection to
    /// it is expected to be refused.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void LinkWithNoHubFailsAndUnlinks()
    {
        int errors = 0, invalidIP = 0;
        using (var driver = new SOLNOTECTaHoma { onError = (x) => errors++, onInvalidIP = () => invalidIP++ })
        {
            int port = FreePort();
            // A failed link raises onError and onInvalidIP once each and stays offline, yet the
            // driver still counts as linked until UnLink.
            Assert.False(driver.Link("127.0.0.1", port, "token"));
            Assert.Equal(1, errors);
            Assert.Equal(1, invalidIP);
            Assert.False(driver.isOnline);
            Assert.True(driver.isLinked);
            Assert.Null(driver.checkLogin("127.0.0.1", port, "token"));
            driver.UnLink();
            Assert.False(driver.isLinked);
        }
    }

    [Fact]
    public void DisposeLeavesNoRetry()
    {
        int errors = 0;
        var driver = new SOLNOTECTaHoma { onError = (x) => Interlocked.Increment(ref errors) };
        Assert.False(driver.Link("127.0.0.1", FreePort(), "token"));
        driver.Dispose();
        // Waiting two seconds past the retry delay gives any retry left behind time to fire; the
        // error count staying at 1 shows none did, and a Link after Dispose raises no error
        // either.
        Thread.Sleep((SOLNOTECTaHoma.cRetrySeconds + 2) * 1000);
        Assert.Equal(1, errors);
        Assert.False(driver.Link("127.0.0.1", FreePort(), "token"));
        Assert.Equal(1, errors);
    }

    [Fact]
    public void HttpTellsAnswersFromRefusalsAndSilence()
    {
        int port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                bool known = context.Request.Headers["Authorization"] == "Bearer good";
                // Any other bearer token gets 401, a path ending in "/missing" gets 404, and the
                // body echoes method and path so the tests can check how paths resolve.
                context.Response.StatusCode = !known ? 401 : context.Request.Url.AbsolutePath.EndsWith("/missing") ? 404 : 200;
                byte[] body = System.Text.Encoding.UTF8.GetBytes(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        using (var http = new SOLNOTECHttp(false, true))
        {
            // The trailing slash makes "setup" resolve to /api/setup; without it, standard Uri
            // rules would replace the "api" segment.
            http.Link($"http://127.0.0.1:{port}/api/", 5, "application/json");
            http.AddBearerAuthentication("good");
            Assert.Equal("GET /api/setup", http.getString("setup", 1));
            Assert.True(http.Succeeded && http.Answered && http.Status == 200 && http.Outcome == HttpOutcome.Success);
            Assert.Equal("POST /api/events/fetch", http.postString("events/fetch", string.Empty, null, "application/json"));
            http.getString("missing", 1);
            Assert.True(http.Answered && !http.Succeeded && http.Status == 404 && http.Outcome == HttpOutcome.Failed);
            http.AddBearerAuthentication("bad");
            http.getString("setup", 1);
            Assert.Equal(HttpOutcome.Refused, http.Outcome);
            listener.Stop();
            // With the listener stopped, both attempts go unanswered and, since the client was
            // built not to throw, null comes back with a reason set.
            Assert.Null(http.getString("setup", 2));
            Assert.True(!http.Answered && http.Outcome == HttpOutcome.NoAnswer && http.NoAnswerReason != string.Empty);
            // The text fails Uri.TryCreate, leaving no base address, so the next call stops at
            // "bad address" before sending.
            http.Link("not an address", 5, "application/json");
            Assert.Null(http.getString("setup", 1));
            Assert.Equal("bad address", http.NoAnswerReason);
        }
    }
}
