using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenlavia.Licensing;

/// <summary>Commercial tier.</summary>
public enum LicenseTier
{
    Trial,
    Pro,
    Msp,
}

/// <summary>Capabilities a licence can grant. Tiers map onto sets of these.</summary>
[Flags]
public enum Feature
{
    None = 0,

    Core = 1 << 0,

    MultiCustomer = 1 << 1,

    Recording = 1 << 2,

    BulkCommands = 1 << 3,

    Reports = 1 << 4,

    Discovery = 1 << 5,

    Monitoring = 1 << 6,

    /// <summary>
    /// Any new flag must also be added here, or the trial, the Msp tier and unenforced mode will
    /// not grant it.
    /// </summary>
    All = Core | MultiCustomer | Recording | BulkCommands | Reports | Discovery | Monitoring,
}

/// <summary>The signed content of a licence file.</summary>
public sealed class LicensePayload
{
    public string LicenseId { get; set; } = "";

    /// <summary>Defence against a licence being signed for a different product.</summary>
    public string Product { get; set; } = "ZENLAVIA";

    public LicenseTier Tier { get; set; }

    public DateTimeOffset Issued { get; set; }
    public DateTimeOffset Expires { get; set; }

    /// <summary>Number of computers covered. Not counted in this build.</summary>
    public int Seats { get; set; } = 1;

    /// <summary>Who the licence is for. Shown back to the user.</summary>
    public string Licensee { get; set; } = "";
}

/// <summary>
/// The licence as it is stored. The payload is signed as the exact text that
/// is stored here, so re-serialising the payload can never invalidate a signature.
/// </summary>
public sealed class LicenseFile
{
    /// <summary>
    /// Kept as the exact JSON text that was signed, because the signature covers these bytes rather
    /// than the parsed object.
    /// </summary>
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";

    [JsonIgnore] public string KeyId { get; set; } = "";

    public string Serialize() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// A document consisting of the JSON literal null deserialises to null and is reported as an
    /// empty file.
    /// </summary>
    public static LicenseFile Parse(string text) =>
        JsonSerializer.Deserialize<LicenseFile>(text) ?? throw new FormatException("Empty licence file.");
}

/// <summary>The outcome of evaluating a licence. <see cref="Features"/> is what the app restricts itself to.</summary>
public sealed record LicenseStatus(
    bool Valid,
    LicenseTier Tier,
    Feature Features,
    string Message,
    LicensePayload? Payload,
    DateTimeOffset? Expires)
{
    /// <summary>
    /// True only when every flag in f is set, so a combined mask such as Core | Reports needs both,
    /// and Has(Feature.None) is always true.
    /// </summary>
    public bool Has(Feature f) => (Features & f) == f;
}
