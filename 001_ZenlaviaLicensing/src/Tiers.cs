/*
 * Maps each licence tier to its feature flags: Trial and Msp unlock all, Pro three, any unknown
 * value none.
 */
namespace Zenlavia.Licensing;

public static class Tiers
{
    /// <summary>
    /// What each tier unlocks.
    /// </summary>
    public static Feature FeaturesOf(LicenseTier tier) => tier switch
    {
        LicenseTier.Trial => Feature.All,
        LicenseTier.Pro => Feature.Core | Feature.Discovery | Feature.Monitoring,
        LicenseTier.Msp => Feature.All,
        _ => Feature.None,
    };
}
