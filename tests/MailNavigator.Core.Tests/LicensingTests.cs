/*
 * Exercises the licensing pieces directly: signed tokens checked by LicenseValidator, the trial
 * rules in TrialPolicy, the multi-slot trial state store, install id recovery, and the gate for
 * cached server answers. Each test makes its own keys or scratch folder. The only thing the tests
 * share is the fixed Now instant, which all expiry and trial-day arithmetic is measured against.
 */
using System;
using System.IO;
using MailNavigator.Core.Licensing;
using MailNavigator.Core.Models;
using Xunit;

namespace MailNavigator.Core.Tests;

public class LicensingTests
{
    /// <summary>
    /// A fixed UTC instant serves as the clock for every check, so day counts such as the 11 days
    /// left below do not depend on when the tests run.
    /// </summary>
    private static readonly DateTimeOffset Now = new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void SignedTokenValidatesAndTamperedExpiredOrForeignTokensFail()
    {
        // A fresh 1024-bit pair is made for this test and its public key is passed to Validate
        // explicitly. The overload without a key checks against a different key, which is why the
        // same genuine token later reports SignatureMismatch.
        var (publicKey, privateKey) = LicenseSigner.GenerateKeyPair(1024);
        var payload = new LicensePayload { Subject = "ACME", Edition = "pro", IssuedAt = Now, ExpiresAt = Now.AddDays(365) };
        string token = LicenseSigner.Sign(payload, privateKey);

        LicenseValidator.ValidationResult ok = LicenseValidator.Validate(token, Now, publicKey);
        Assert.True(ok.IsValid);
        Assert.Equal("ACME", ok.Payload.Subject);

        // Keeps the original signature part, everything from the first dot on, but puts a
        // different payload in front. The token is still well formed, so only the signature check
        // can reject it.
        string tampered = LicenseValidator.Base64UrlEncode(System.Text.Encoding.UTF8.GetBytes("{\"subject\":\"Evil\"}")) + token.Substring(token.IndexOf('.'));
        Assert.Equal(LicenseValidator.ValidationFailure.SignatureMismatch, LicenseValidator.Validate(tampered, Now, publicKey).Failure);
        // 400 days after issue is past the 365-day ExpiresAt, so a genuinely signed token yields
        // Expired.
        Assert.Equal(LicenseValidator.ValidationFailure.Expired, LicenseValidator.Validate(token, Now.AddDays(400), publicKey).Failure);
        Assert.Equal(LicenseValidator.ValidationFailure.SignatureMismatch, LicenseValidator.Validate(token, Now).Failure);
        // A string with no dot cannot be split into payload and signature and is reported as
        // MalformedToken.
        Assert.Equal(LicenseValidator.ValidationFailure.MalformedToken, LicenseValidator.Validate("no-dot", Now).Failure);
    }

    [Fact]
    public void TrialAllowsFourteenDaysAndHundredSavesPerDirection()
    {
        // The trial started three days before Now. Received saves are already at the cap of 100,
        // while sent saves are one short at 99.
        var state = new LicenseState { TrialStartedAt = Now.AddDays(-3), ReceivedSaved = 100, SentSaved = 99 };

        // The received counter equals the limit, so a received save is refused with LimitReached,
        // while a sent save at 99 is still allowed.
        Assert.False(TrialPolicy.Evaluate(state, MailDirection.Received, Now).AllowSave);
        Assert.Equal(TrialStatus.LimitReached, TrialPolicy.Evaluate(state, MailDirection.Received, Now).Status);
        Assert.True(TrialPolicy.Evaluate(state, MailDirection.Sent, Now).AllowSave);
        // Exactly 14 days after the start already counts as Expired, so the trial window does not
        // include its end point.
        Assert.Equal(TrialStatus.Expired, TrialPolicy.Evaluate(state, MailDirection.Sent, state.TrialStartedAt.AddDays(14)).Status);
        // 14 days minus the 3 already used gives the 11 days left, followed by both counters
        // against their cap.
        Assert.Equal("Trial: 11 day(s) left; received 100/100, sent 99/100.", TrialPolicy.DescribeStatus(state, Now));

        // This key pair is unrelated to the key Evaluate checks against. A licence signed with it
        // must not lift the trial limit, so received saves stay refused.
        var (_, strangerKey) = LicenseSigner.GenerateKeyPair(1024);
        state.LicenseKey = LicenseSigner.Sign(new LicensePayload { Subject = "self-made" }, strangerKey);
        Assert.False(TrialPolicy.Evaluate(state, MailDirection.Received, Now).AllowSave);
    }

    [Fact]
    public void MachineWideStoreCountsSavesAndTreatsTamperedStateAsConsumed()
    {
        using var dir = new TempVault();
        // Two file-backed slots in separate subfolders. The store keeps them in step, as reading
        // slot b on its own shows below.
        var slots = new ITrialStateBackend[] { new FileTrialStateBackend(dir.PathOf("a/state")), new FileTrialStateBackend(dir.PathOf("b/state")) };
        var store = new MachineWideTrialStateStore(slots);

        store.Load(Now);
        store.IncrementSavedCounter(MailDirection.Received);
        // Merging a server trial start keeps the earliest start seen. The start five days back
        // survives, and the later merge of one day back is ignored.
        store.MergeServerTrialStart(Now.AddDays(-5));
        store.MergeServerTrialStart(Now.AddDays(-1));
        // Reads back through a store built from slot b only, proving that the increment and the
        // merged start reached the second slot too.
        LicenseState state = new MachineWideTrialStateStore(new[] { slots[1] }).Load(Now);
        Assert.Equal((1, 0, Now.AddDays(-5)), (state.ReceivedSaved, state.SentSaved, state.TrialStartedAt));

        string blob = File.ReadAllText(dir.PathOf("a/state"));
        // Swaps every occurrence of the fourth character between A and B, or to A. The file stays
        // present but no longer reads back as written.
        File.WriteAllText(dir.PathOf("a/state"), blob.Replace(blob[3], blob[3] == 'A' ? 'B' : 'A'));
        // A slot that no longer verifies makes Load treat the trial as used up: received jumps to
        // the cap of 100, and a sent save is refused as well.
        LicenseState consumed = store.Load(Now);

        Assert.Equal(100, consumed.ReceivedSaved);
        Assert.False(TrialPolicy.Evaluate(consumed, MailDirection.Sent, Now).AllowSave);
        // Load leaves both slots with identical content, so the broken slot does not stay out of
        // step with the intact one.
        Assert.Equal(File.ReadAllText(dir.PathOf("a/state")), File.ReadAllText(dir.PathOf("b/state")));
    }

    [Fact]
    public void InstallIdSurvivingInOneSlotIsCopiedToTheOthers()
    {
        using var dir = new TempVault();
        // The id exists only in the "first" path; the "empty" slot has nothing yet.
        string id = InstallId.LoadOrCreate(dir.PathOf("first"));
        var slots = new ITrialStateBackend[] { new FileTrialStateBackend(dir.PathOf("empty")), new FileTrialStateBackend(dir.PathOf("first")) };

        // Although the empty slot is listed first, LoadOrCreate returns the surviving id rather
        // than minting a new one. It also writes that id into the empty slot as plain text.
        Assert.Equal(id, InstallId.LoadOrCreate(slots));
        Assert.Equal(id, File.ReadAllText(dir.PathOf("empty")));
        Assert.True(Guid.TryParse(id, out _));
    }

    [Fact]
    public void RemoteStatusAppliesOnlyFreshKnownAnswers()
    {
        using var dir = new TempVault();
        var cache = new RemoteStatusCache(dir.PathOf("remote/status"));
        // Before anything is saved, the cache returns a null Status and does not throw.
        Assert.Null(cache.Load().Status);

        // Saving records the answer together with the time it was cached, and Load hands that time
        // back as cachedAt.
        cache.Save(new LicenseServerStatus { Status = "blocked", TrialStartedAt = Now.AddDays(-2) }, Now);
        var (status, cachedAt) = cache.Load();
        Assert.Equal(("blocked", Now.AddDays(-2), Now), (status.Status, status.TrialStartedAt, cachedAt));

        // With a seven-day limit, an answer cached exactly seven days earlier is still applied,
        // while one eight days old is ignored, so the age limit is inclusive.
        Assert.Equal(RemoteVerdict.Apply, RemoteStatusGate.Evaluate(status, cachedAt, Now.AddDays(7), 7));
        Assert.Equal(RemoteVerdict.Ignore, RemoteStatusGate.Evaluate(status, cachedAt, Now.AddDays(8), 7));
        // An answer with an unrecognised status such as maintenance is ignored even when fresh,
        // unless its Blocked flag is set.
        Assert.Equal(RemoteVerdict.Ignore, RemoteStatusGate.Evaluate(new LicenseServerStatus { Status = "maintenance" }, Now, Now, 7));
        Assert.Equal(RemoteVerdict.Apply, RemoteStatusGate.Evaluate(new LicenseServerStatus { Status = "maintenance", Blocked = true }, Now, Now, 7));

        // Unparseable cache content reads back as no status instead of raising an error.
        File.WriteAllText(dir.PathOf("remote/status"), "{not json");
        Assert.Null(cache.Load().Status);
    }
}
