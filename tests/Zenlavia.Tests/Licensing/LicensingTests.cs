/*
 * Tests licence signing, verification and trial handling with a P-256 key pair created once per
 * test run. Issue signs a payload with the private key, and Verifier checks it with the matching
 * public key. Both work against a fixed Now, so expiry and issue-date checks are repeatable.
 * LicenseManager combines the verifier with a trial start time and an Enforce switch.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Zenlavia.App.Infrastructure;
using Zenlavia.Licensing;

namespace Zenlavia.Tests.Licensing;

public sealed class LicensingTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly ECDsa TestKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// The defaults give a Pro licence issued a day before Now and valid for a year; each test
    /// changes one argument to reach one refusal.
    /// </summary>
    private static string Issue(LicenseTier tier = LicenseTier.Pro, string product = "ZENLAVIA", int expiresInDays = 365, int issuedDaysAgo = 1) =>
        LicenseVerifier.Sign(new LicensePayload
        {
            LicenseId = "L-1", Product = product, Tier = tier, Licensee = "Acme",
            Issued = Now.AddDays(-issuedDaysAgo), Expires = Now.AddDays(expiresInDays),
        }, TestKey.ExportECPrivateKeyPem());

    private static LicenseVerifier Verifier => new(TestKey.ExportSubjectPublicKeyInfoPem());

    [Fact]
    public void Signed_licence_verifies_and_grants_its_tier()
    {
        var status = Verifier.Verify(Issue(), Now);
        Assert.True(status.Valid);
        Assert.Equal(LicenseTier.Pro, status.Tier);
        // The Pro tier includes Discovery but not Recording.
        Assert.True(status.Has(Feature.Discovery));
        Assert.False(status.Has(Feature.Recording));
    }

    [Fact]
    public void Tampered_foreign_expired_and_future_licences_are_refused()
    {
        var file = LicenseFile.Parse(Issue());
        // Editing the payload text after signing breaks the signature even though the file still
        // parses.
        file.Payload = file.Payload.Replace("\"Pro\"", "\"Msp\"");
        Assert.Equal("The licence signature is not valid.", Verifier.Verify(file.Serialize(), Now).Message);
        Assert.StartsWith("This licence is for OTHER", Verifier.Verify(Issue(product: "OTHER"), Now).Message);
        // A licence expiring exactly at Now is refused with no features. An issue date after Now
        // is refused, and one exactly at Now is accepted.
        var expired = Verifier.Verify(Issue(expiresInDays: 0), Now);
        Assert.Equal((false, Feature.None), (expired.Valid, expired.Features));
        Assert.False(Verifier.Verify(Issue(issuedDaysAgo: -2), Now).Valid);
        Assert.True(Verifier.Verify(Issue(issuedDaysAgo: 0), Now).Valid);
        Assert.Equal("The licence file could not be read.", Verifier.Verify("not json", Now).Message);
    }

    [Fact]
    public void The_embedded_public_key_refuses_a_licence_signed_with_another_key()
    {
        // The embedded public key is not the per-run test key, so a licence from Issue fails
        // against it and grants no features.
        var status = new LicenseVerifier(LicenseKeys.PublicKeyPem).Verify(Issue(LicenseTier.Msp), Now);
        Assert.False(status.Valid);
        Assert.Equal(Feature.None, status.Features);
    }

    [Fact]
    public void Manager_counts_the_trial_and_falls_back_to_it_for_a_bad_file()
    {
        var manager = new LicenseManager(Verifier, () => Now) { Enforce = true };
        // Forty days into the trial leaves 5 days; a trial started TrialDays ago is over and keeps
        // only Core features.
        var running = manager.Evaluate(null, Now.AddDays(-40));
        Assert.Equal((true, "Trial: 5 day(s) left."), (running.Valid, running.Message));

        var over = manager.Evaluate("", Now.AddDays(-LicenseManager.TrialDays));
        Assert.Equal((false, Feature.Core), (over.Valid, over.Features));

        // An unreadable file falls back to the trial, with the read error placed ahead of the
        // trial text.
        var fallback = manager.Evaluate("garbage", Now.AddDays(-1));
        Assert.True(fallback.Valid);
        Assert.StartsWith("The licence file could not be read. Trial:", fallback.Message);

        // Without a trial start there is nothing to fall back to, while a valid licence wins over
        // an expired trial.
        Assert.False(manager.Evaluate("garbage", null).Valid);
        Assert.Equal(LicenseTier.Pro, manager.Evaluate(Issue(), Now.AddDays(-100)).Tier);
    }

    [Fact]
    public void Enforcement_off_unlocks_everything_but_keeps_the_verdict()
    {
        // Enforce defaults to off here: every feature is granted, but Valid and the message still
        // report the real verdict, with a note appended.
        var manager = new LicenseManager(Verifier, () => Now);
        var pro = manager.Evaluate(Issue(), null);
        Assert.True(pro.Has(Feature.All));
        Assert.EndsWith("(Licence enforcement is off.)", pro.Message);
        var over = manager.Evaluate(null, Now.AddDays(-100));
        Assert.False(over.Valid);
        Assert.True(over.Has(Feature.All));
    }
}
