/*
 * Checks the add-in's startup and ribbon wiring, how licence state gates saves, and the update and
 * telemetry services, all through MailNavigatorRuntime. The licence cases are a broken trial file,
 * cached server answers and a foreign licence key. Each test starts from AddInFixture's clean
 * folders and settings. State files are written into AppData before the runtime is created, so
 * they are already in place when it starts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MailNavigator.Core.Licensing;
using MailNavigator.Core.Models;
using MailNavigator.Core.Updates;
using Microsoft.Office.Core;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Xunit;

namespace MailNavigator.Outlook.Vsto.Tests;

public class GateAndServicesTests : AddInFixture
{
    [Fact]
    public void HostStartsTheAddInAndEveryRibbonCallbackExists()
    {
        ThisAddIn addIn = new ThisAddIn(null, null);
        // Sets the private outlookApplication field by reflection before Initialize, so startup
        // works with the test's Outlook object.
        typeof(ThisAddIn).GetField("outlookApplication", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(addIn, Outlook);
        ((IEntryPoint)addIn).Initialize();
        object ribbon = addIn.RequestService(typeof(IRibbonExtensibility).GUID);
        ((IEntryPoint)addIn).OnStartup();

        XElement xml = XElement.Parse(((IRibbonExtensibility)ribbon).GetCustomUI("Microsoft.Outlook.Explorer"));
        // Every attribute starting with on or get is taken as a callback name. Each must resolve
        // to a public method on the ribbon object whose first parameter is IRibbonUI for onLoad
        // and IRibbonControl for all others.
        foreach (XAttribute callback in xml.DescendantsAndSelf().Attributes().Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")))
        {
            MethodInfo method = ribbon.GetType().GetMethod(callback.Value);
            Assert.True(method != null, "missing ribbon callback " + callback.Value);
            Type first = method.GetParameters()[0].ParameterType;
            Assert.Equal(callback.Name.LocalName == "onLoad" ? typeof(IRibbonUI) : typeof(IRibbonControl), first);
        }

        // Auto-save starts off because the fixture cleared both the switch and the registry key.
        Assert.False(((MailNavigatorRibbon)ribbon).GetAutoSavePressed(null));
        ((IEntryPoint)addIn).OnShutdown();
    }

    [Fact]
    public void UsedUpTrialRefusesTheSaveAndWritesNothing()
    {
        Directory.CreateDirectory(AppData);
        // Content that is not valid trial state makes the trial count as used up.
        File.WriteAllText(Path.Combine(AppData, ".trialstate"), "tampered");
        Outlook.Open("E1");
        using MailNavigatorRuntime runtime = NewRuntime();

        SaveMessageResult result = runtime.SaveCurrentMessage();

        Assert.Equal(SaveStatus.LicenseBlocked, result.Status);
        Assert.StartsWith("The 14-day trial ended", result.LicenseBlockMessage);
        // Nothing is created under the vault, and the status line shows the received counter at
        // its cap.
        Assert.False(Directory.Exists(Path.Combine(Vault, "Mail")));
        Assert.StartsWith("Trial ended; received 100/100", runtime.GetTrialStatusLine());
    }

    [Fact]
    public void FreshBlockedAnswerFromTheServerRefusesSaves()
    {
        // The blocked answer is cached just now and therefore fresh. With two mails selected, the
        // batch reports one skip and the blocked flag rather than a skip per mail.
        new RemoteStatusCache(Path.Combine(AppData, ".remotestatus")).Save(new LicenseServerStatus { Status = "blocked" }, DateTimeOffset.UtcNow);
        using MailNavigatorRuntime runtime = NewRuntime();
        Outlook.Select("E2", "E3");

        BatchSaveResult result = runtime.SaveSelectedMessages();

        Assert.Equal((0, 1, true), (result.Saved, result.Skipped, result.LicenseBlocked));
    }

    [Fact]
    public void EarlierTrialStartRecordedByTheServerShortensTheLocalTrial()
    {
        // The server's trial start ten days back is earlier than the local one, so 14 minus 10
        // leaves 4 days, and the single save counts as 1 received.
        new RemoteStatusCache(Path.Combine(AppData, ".remotestatus")).Save(new LicenseServerStatus { Status = "trial", TrialStartedAt = DateTimeOffset.UtcNow.AddDays(-10) }, DateTimeOffset.UtcNow);
        using MailNavigatorRuntime runtime = NewRuntime();
        Outlook.Open("E2");

        Assert.Equal(SaveStatus.Written, runtime.SaveCurrentMessage().Status);
        Assert.Equal("Trial: 4 day(s) left; received 1/100, sent 0/100.", runtime.GetTrialStatusLine());
    }

    [Fact]
    public void LicenceKeyNotSignedByTheVendorIsRefused()
    {
        // A key pair made on the spot signs the licence, so activation fails even though the
        // licence is unexpired. An unparseable string fails too, and the trial stays at 14 days.
        using var strangerKey = new System.Security.Cryptography.RSACryptoServiceProvider(1024);
        string selfMade = LicenseSigner.Sign(new LicensePayload { Subject = "me", ExpiresAt = DateTimeOffset.UtcNow.AddYears(1) }, strangerKey.ToXmlString(true));
        using MailNavigatorRuntime runtime = NewRuntime();

        Assert.False(runtime.ActivateLicense(selfMade));
        Assert.False(runtime.ActivateLicense("garbage"));
        Assert.StartsWith("Trial: 14 day(s) left", runtime.GetTrialStatusLine());
    }

    [Fact]
    public async Task UpdateCheckReportsTheManifestOfTheConfiguredChannel()
    {
        using MailNavigatorRuntime runtime = NewRuntime();
        // With the manifest URL variable unset, the check reports Unavailable.
        UpdateCheckResult unconfigured = await runtime.CheckForUpdatesAsync(CancellationToken.None);
        Assert.Equal(UpdateCheckStatus.Unavailable, unconfigured.Status);

        var listener = new HttpListener();
        string url = "http://127.0.0.1:" + FreePort() + "/";
        listener.Prefixes.Add(url);
        listener.Start();
        // Serves one request with a manifest whose minimum of 9.0.0 is above the running version,
        // hence the forced update.
        Task serve = Task.Run(() =>
        {
            HttpListenerContext context = listener.GetContext();
            byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"latestVersion\":\"9.1.0\",\"minSupportedVersion\":\"9.0.0\",\"downloadUrl\":\"http://127.0.0.1/x.zip\"}");
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });
        // This is set after the runtime was created, so the runtime reads the variable at each
        // check rather than once at startup.
        Environment.SetEnvironmentVariable(HttpUpdateChannel.ManifestUrlEnvVar, url + "manifest.json");

        UpdateCheckResult result = await runtime.CheckForUpdatesAsync(CancellationToken.None);
        // Awaiting serve makes sure the listener has answered before it is stopped.
        await serve;
        listener.Stop();

        Assert.Equal(UpdateCheckStatus.ForcedUpdate, result.Status);
        Assert.Equal("http://127.0.0.1/x.zip", result.Manifest.DownloadUrl);
    }

    [Fact]
    public void OptedInTelemetryIsQueuedOnDiskAndKeptWhenNoCollectorTakesIt()
    {
        // Telemetry is switched on through the environment, while the collector URL stays cleared
        // by the fixture.
        Environment.SetEnvironmentVariable("MAILNAVIGATOR_TELEMETRY", "1");
        Outlook.Open("E2");
        MailNavigatorRuntime runtime = NewRuntime();
        runtime.SaveCurrentMessage();
        string queue = Path.Combine(AppData, "OutlookVsto", "Telemetry", "queue.jsonl");

        // Shutdown leaves unsent events in the on-disk queue, whose JSON holds the event kind and
        // the direction property.
        runtime.Shutdown();

        Assert.Contains("\"Kind\":\"save.written\"", File.ReadAllText(queue));
        Assert.Contains("\"direction\":\"received\"", File.ReadAllText(queue));
    }

    /// <summary>
    /// Binds to port 0 so the OS picks a free loopback port, then releases it for HttpListener to
    /// use.
    /// </summary>
    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
