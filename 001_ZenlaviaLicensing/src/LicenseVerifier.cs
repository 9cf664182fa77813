/*
 * Signs licence payloads with an ECDSA private key and checks them offline against a public key.
 * Sign serialises the payload to JSON, signs its UTF-8 bytes with SHA-256 in fixed-field P1363
 * form, and wraps the JSON text and a Base64 signature in a LicenseFile. Verify reverses this: it
 * parses the file, checks the signature over the stored payload text, and only then deserialises
 * it. It then checks product, expiry and issue date, returning the first failure as an invalid
 * status.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenlavia.Licensing;

/// <summary>
/// Verifies licence signatures against a public key.
///
/// Checking an ECDSA signature needs no network access, so this works offline.
/// </summary>
public sealed class LicenseVerifier
{
    /// <summary>
    /// Shared by Sign and Verify, so tiers are written and read as enum names, and property casing
    /// is ignored on read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _publicKeyPem;
    private readonly string _product;

    /// <param name="publicKeyPem">ECDSA public key in PEM form.</param>
    public LicenseVerifier(string publicKeyPem, string product = "ZENLAVIA")
    {
        _publicKeyPem = publicKeyPem;
        _product = product;
    }

    /// <summary>Signs a payload and returns the licence file text.</summary>
    public static string Sign(LicensePayload payload, string privateKeyPem)
    {
        var json = JsonSerializer.Serialize(payload, Options);
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        var sig = key.SignData(Encoding.UTF8.GetBytes(json), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new LicenseFile { Payload = json, Signature = Convert.ToBase64String(sig) }.Serialize();
    }

    public LicenseStatus Verify(string licenseText, DateTimeOffset now)
    {
        LicenseFile file;
        try { file = LicenseFile.Parse(licenseText); }
        catch (Exception) { return Invalid("The licence file could not be read."); }

        byte[] sig;
        try { sig = Convert.FromBase64String(file.Signature); }
        catch (FormatException) { return Invalid("The licence signature is malformed."); }

        using var key = ECDsa.Create();
        key.ImportFromPem(_publicKeyPem);

        // The signature is checked over the exact stored payload text before it is deserialised,
        // and the hash and P1363 format must match those used in Sign.
        if (!key.VerifyData(Encoding.UTF8.GetBytes(file.Payload), sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return Invalid("The licence signature is not valid.");

        LicensePayload? p;
        try { p = JsonSerializer.Deserialize<LicensePayload>(file.Payload, Options); }
        catch (JsonException) { return Invalid("The licence content is invalid."); }

        if (p is null) return Invalid("The licence content is empty.");

        if (!string.Equals(p.Product, _product, StringComparison.Ordinal))
            return Invalid($"This licence is for {p.Product}, not {_product}.");

        // An expired licence keeps its tier, payload and expiry date but grants no features, and
        // expiry is checked before the issue date.
        if (p.Expires <= now)
            return new LicenseStatus(false, p.Tier, Feature.None, $"The licence expired on {p.Expires:yyyy-MM-dd}.", p, p.Expires);

        // One day of slack lets a licence issued slightly ahead of the local clock still pass.
        if (p.Issued > now.AddDays(1))
            return Invalid("The licence issue date is in the future. Check the PC clock.");

        return new LicenseStatus(true, p.Tier, Tiers.FeaturesOf(p.Tier),
            $"{p.Tier} licence for {p.Licensee}, {p.Seats} seat(s), valid until {p.Expires:yyyy-MM-dd}.", p, p.Expires);
    }

    private static LicenseStatus Invalid(string message) =>
        new(false, LicenseTier.Trial, Feature.None, message, null, null);
}
