namespace Zenlavia.Licensing;

/// <summary>
/// Combines a licence file with the trial clock.
///
/// An invalid licence falls back to the trial when one has been started, so a corrupt file or an
/// expired subscription does not end a running trial early. <see cref="Enforce"/> is off by default.
/// </summary>
public sealed class LicenseManager
{
    private readonly LicenseVerifier _verifier;
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>Length of the full-featured trial, counted from first run.</summary>
    public const int TrialDays = 45;

    public LicenseManager(LicenseVerifier verifier, Func<DateTimeOffset> clock)
    {
        _verifier = verifier;
        _clock = clock;
    }

    /// <summary>When false, every tier gets the full feature set. Default is <c>false</c>.</summary>
    public bool Enforce { get; set; }

    /// <param name="licenseText">The contents of a licence file, or <c>null</c>/blank for no licence.</param>
    /// <param name="trialStarted">First-run time, or <c>null</c> if it has not been recorded.</param>
    public LicenseStatus Evaluate(string? licenseText, DateTimeOffset? trialStarted)
    {
        var now = _clock();

        LicenseStatus status;
        if (!string.IsNullOrWhiteSpace(licenseText))
        {
            status = _verifier.Verify(licenseText, now);
            // A failed licence with no recorded trial start stays invalid, and its message is kept
            // unchanged.
            if (!status.Valid && trialStarted is { } t)
            {
                // A bad licence file leaves the trial intact rather than ending early.
                status = Trial(t, now, status.Message + " ");
            }
        }
        else
        {
            // With no licence and no recorded first run, everything is unlocked and no end date is
            // reported.
            status = trialStarted is { } t ? Trial(t, now, "") : new LicenseStatus(true, LicenseTier.Trial, Feature.All, $"Trial not started ({TrialDays} days).", null, null);
        }

        // Statuses that already grant everything are left alone, so their message gets no
        // enforcement note.
        if (!Enforce && !status.Has(Feature.All))
        {
            // Enforcement off: keep the message, unlock everything.
            status = status with { Features = Feature.All, Message = status.Message + " (Licence enforcement is off.)" };
        }

        return status;
    }

    private static LicenseStatus Trial(DateTimeOffset started, DateTimeOffset now, string prefix)
    {
        var ends = started.AddDays(TrialDays);
        // The trial ends at exactly started + 45 days. After that only Core remains.
        if (now >= ends)
            return new LicenseStatus(false, LicenseTier.Trial, Feature.Core, $"{prefix}The trial ended on {ends:yyyy-MM-dd}.", null, ends);
        return new LicenseStatus(true, LicenseTier.Trial, Feature.All,
            $"{prefix}Trial: {(int)Math.Ceiling((ends - now).TotalDays)} day(s) left.", null, ends);
    }
}
