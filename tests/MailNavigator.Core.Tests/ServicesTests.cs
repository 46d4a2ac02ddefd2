/*
 * Covers the smaller client services: the update decision, telemetry batching and its disk queue,
 * settings validation with the vault write probe, log rotation, and the open-message URI. Tests
 * that touch files each use their own TempVault folder. One test clears the collector URL
 * environment variable, which affects the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MailNavigator.Core.Logging;
using MailNavigator.Core.Settings;
using MailNavigator.Core.Telemetry;
using MailNavigator.Core.Updates;
using Xunit;

namespace MailNavigator.Core.Tests;

public class ServicesTests
{
    /// <summary>
    /// The running version is 1.4.0 in every case. Equal latest with no minimum is up to date.
    /// 1.10.0 beats 1.4.0 because components compare as numbers, and the v prefix and beta suffix
    /// are accepted. A minimum of 1.5.0 above the running version forces the update, and a latest
    /// that is not a version gives Unavailable.
    /// </summary>
    [Theory]
    [InlineData("1.4.0", "", UpdateCheckStatus.UpToDate)]
    [InlineData("v1.10.0-beta", "1.0", UpdateCheckStatus.UpdateAvailable)]
    [InlineData("2.0.0", "1.5.0", UpdateCheckStatus.ForcedUpdate)]
    [InlineData("latest", "", UpdateCheckStatus.Unavailable)]
    public void UpdateDecisionComparesVersionsNumerically(string latest, string minimum, UpdateCheckStatus expected)
    {
        var manifest = new UpdateManifest { LatestVersion = latest, MinSupportedVersion = minimum };

        Assert.Equal(expected, UpdateChecker.Evaluate(new SemanticVersion(1, 4, 0), manifest).Status);
    }

    [Fact]
    public async Task TelemetryIsSentInBatchesAndRequeuedInFrontWhenTheSinkFails()
    {
        var sink = new FakeSink { Succeeds = false };
        // Trace: the queue holds at most 3 events, so enqueuing a to d keeps b, c, d. The failed
        // flush puts b and c back in front. Enqueuing e then drops the oldest, b. The successful
        // flush sends c,d as one batch and leaves only e buffered.
        var dispatcher = new TelemetryDispatcher(sink, new InMemoryTelemetryQueue(3));
        foreach (string kind in new[] { "a", "b", "c", "d" }) dispatcher.Enqueue(new TelemetryEvent(kind, "client", "1.0.0"));

        await dispatcher.FlushAsync(CancellationToken.None, batchSize: 2);
        dispatcher.Enqueue(new TelemetryEvent("e", "client", "1.0.0"));
        sink.Succeeds = true;
        await dispatcher.FlushAsync(CancellationToken.None, batchSize: 2);

        Assert.Equal(new[] { "c,d" }, sink.Batches);
        Assert.Equal(1, dispatcher.BufferedCount);
    }

    [Fact]
    public void DiskQueueKeepsUnsentEventsAcrossRestarts()
    {
        using var dir = new TempVault();
        string path = dir.PathOf("queue.jsonl");
        var queue = new DiskBackedTelemetryQueue(path);
        var evt = new TelemetryEvent("save.written", "client", "1.0.0");
        evt.Properties["direction"] = "sent";
        // The first event carries a property and a timestamp, both of which must survive the round
        // trip through the file.
        queue.Enqueue(evt);
        queue.Enqueue(new TelemetryEvent("update.check", "client", "1.0.0"));
        // Drains the first event and requeues it, so the file must again hold it ahead of
        // update.check.
        queue.Requeue(queue.Drain(1));

        var reopened = new DiskBackedTelemetryQueue(path);
        // A new instance on the same path sees what the first one wrote, including Properties and
        // OccurredAt.
        TelemetryEvent restored = reopened.Drain(1)[0];

        Assert.Equal(("save.written", "sent", evt.OccurredAt), (restored.Kind, restored.Properties["direction"], restored.OccurredAt));
        // Draining from one instance removes the event from the file, so a third instance asked
        // for up to five events finds only update.check.
        Assert.Equal("update.check", Assert.Single(new DiskBackedTelemetryQueue(path).Drain(5)).Kind);
    }

    [Fact]
    public async Task UnconfiguredHttpSinkReportsFailureSoTheBatchStays()
    {
        // With no collector URL set, the sink reports failure, so the dispatcher keeps the event
        // buffered rather than dropping it.
        Environment.SetEnvironmentVariable(HttpTelemetrySink.CollectorUrlEnvVar, null);
        var dispatcher = new TelemetryDispatcher(new HttpTelemetrySink(new System.Net.Http.HttpClient()));
        dispatcher.Enqueue(new TelemetryEvent("x", "client", "1.0.0"));

        await dispatcher.FlushAsync(CancellationToken.None);

        Assert.Equal(1, dispatcher.BufferedCount);
    }

    [Fact]
    public void SettingsValidatorRefusesEmptyRelativeAndDottedRootsAndBadSizes()
    {
        // The system temp folder serves as an existing absolute root.
        string root = Path.GetTempPath();
        Assert.True(SettingsValidator.Validate(root, 1024, false).IsValid);
        // A root made only of whitespace counts as empty.
        Assert.Equal("Vault root cannot be empty.", SettingsValidator.Validate(" ", 1024, false).Errors.Single());
        Assert.Equal("Vault root must be an absolute path.", SettingsValidator.Validate("vault", 1024, false).Errors.Single());
        // A path containing a .. segment is refused even though it is absolute.
        Assert.StartsWith("Vault root contains relative segments", SettingsValidator.Validate(Path.Combine(root, "a", "..", "b"), 1024, false).Errors.Single());
        // A relative root with size 0 yields two errors, so the path and size problems are
        // reported together rather than stopping at the first.
        Assert.Equal(2, SettingsValidator.Validate("vault", 0, false).Errors.Count);
        // One byte over the public MaxReasonableAttachmentBytes limit is refused.
        Assert.StartsWith("Max attachment size must be at most", SettingsValidator.Validate(root, SettingsValidator.MaxReasonableAttachmentBytes + 1, false).Errors.Single());
    }

    [Fact]
    public void VaultWriteProbeSucceedsOnAFolderAndFailsUnderAFile()
    {
        using var dir = new TempVault();
        File.WriteAllText(dir.PathOf("file"), "x");

        // The probe creates the missing folders and then removes its probe file.
        Assert.True(SettingsValidator.ProbeVaultWritable(dir.PathOf("new/vault")).IsValid);
        Assert.False(File.Exists(dir.PathOf("new/vault/.mailnavigator-write-probe")));
        // A path below a regular file cannot become a folder, and the probe reports that as its
        // single error.
        Assert.StartsWith("Cannot create vault root", SettingsValidator.ProbeVaultWritable(dir.PathOf("file/vault")).Errors.Single());
    }

    [Fact]
    public void LogRotatesIntoNumberedFilesAndKeepsOnlyTheNewest()
    {
        using var dir = new TempVault();
        string log = dir.PathOf("logs/app.log");
        for (int i = 0; i < 5; i++) LogRotator.AppendLine(log, "line " + i + new string('x', 20), maxBytesPerFile: 30, keep: 2);

        Assert.Equal(new[] { "app.log", "app.log.1", "app.log.2" }, Directory.GetFiles(dir.PathOf("logs")).Select(Path.GetFileName).OrderBy(n => n));
        Assert.StartsWith("line 4", File.ReadAllText(log));
        Assert.StartsWith("line 2", File.ReadAllText(log + ".2"));
    }

    [Fact]
    public void OpenMessageUriRoundTripsAndRejectsForeignOrIncompleteUris()
    {
        // The ids include &, =, a space, + and angle brackets, all of which must survive escaping
        // into the query string.
        string uri = MailNavigatorUri.BuildOpenMessage("00AB&=", "store 1", "<a+b@x>");
        OpenMessageUri parsed = MailNavigatorUri.ParseOpenMessage(uri);

        Assert.Equal(("00AB&=", "store 1", "<a+b@x>"), (parsed.EntryId, parsed.StoreId, parsed.InternetMessageId));
        // A null store id parses back as null rather than as an empty string.
        Assert.Null(MailNavigatorUri.ParseOpenMessage(MailNavigatorUri.BuildOpenMessage("E", null, null)).StoreId);
        // A foreign scheme and a URI lacking entryId both throw FormatException.
        Assert.Throws<FormatException>(() => MailNavigatorUri.ParseOpenMessage("https://open?entryId=E"));
        Assert.Throws<FormatException>(() => MailNavigatorUri.ParseOpenMessage("mailnavigator://open?storeId=S"));
    }

    /// <summary>
    /// Records each batch as comma-joined kinds only while Succeeds is set, and returns that flag
    /// so the dispatcher can tell a failed send from a good one.
    /// </summary>
    private sealed class FakeSink : ITelemetrySink
    {
        public bool Succeeds { get; set; }

        public List<string> Batches { get; } = new List<string>();

        public Task<bool> SendAsync(IReadOnlyList<TelemetryEvent> batch, CancellationToken cancellationToken)
        {
            if (Succeeds) Batches.Add(string.Join(",", batch.Select(e => e.Kind)));
            return Task.FromResult(Succeeds);
        }
    }
}
