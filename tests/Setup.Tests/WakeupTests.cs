/*
 * Tests the ping argument parser and the wakeup service. The service is started and stopped
 * through its non-public OnStart and OnStop, and should request the listener's URL while writing
 * failures to wakeup.log through NLog.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Allabex.RemoteMessaging.Tools.Wakeup;
using Xunit;

public class WakeupTests
{
    [Fact]
    public void PingArgsParseReadsUrlAndIntervalAndRejectsMissingKey()
    {
        // Key names match in any letter case, and ServiceID stays null when the string doesn't
        // give it.
        var args = PingArgs.Parse("url=http://127.0.0.1:8080/app/;pinginterval=30");
        Assert.Equal(new Uri("http://127.0.0.1:8080/app/"), args.Url);
        Assert.Equal(30, args.PingInterval);
        Assert.Null(args.ServiceID);

        // A missing PingInterval fails, and a value that isn't a number throws FormatException.
        Assert.ThrowsAny<Exception>(() => PingArgs.Parse("URL=http://127.0.0.1:8080/"));
        Assert.Throws<FormatException>(() => PingArgs.Parse("URL=http://127.0.0.1:8080/;PingInterval=x"));
    }

    [Fact]
    public void ServicePingsEachWakeupUrlOnItsIntervalAndLogsFailures()
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wakeup.log");
        File.Delete(log);
        int hits = 0;
        using (var listener = new HttpListener())
        {
            // The listener counts each request and sends an empty answer. The assertions below
            // expect pings here, a logged failure for port 18732, and no mention of port 18733.
            listener.Prefixes.Add("http://127.0.0.1:18731/ping/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = listener.GetContext();
                        Interlocked.Increment(ref hits);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();

            var service = new WakeupService();
            Invoke(service, "OnStart", new object[] { new string[0] });
            // Waits at most 150 × 100 ms = 15 s for two requests to arrive.
            for (int i = 0; i < 150 && hits < 2; i++) Thread.Sleep(100);
            Invoke(service, "OnStop");
        }

        Assert.True(hits >= 2);
        // Flushing writes buffered log lines to disk before the file is read.
        NLog.LogManager.Flush();
        string text = File.ReadAllText(log);
        Assert.Contains("http://127.0.0.1:18732/ - ", text);
        // The listener's URL may appear in quotes in the log. Once that form is removed, 18731
        // must not appear anywhere, so successful pings log nothing.
        Assert.DoesNotContain("18731", text.Replace("\"http://127.0.0.1:18731/ping/\"", ""));
        Assert.DoesNotContain("18733", text);
    }

    static void Invoke(object target, string method, params object[] args)
    {
        // OnStart and OnStop are non-public, so reflection calls them.
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
    }
}
