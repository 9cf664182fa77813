namespace Zenlavia.App.Infrastructure;

/// <summary>
/// Public half of the paired license keys, compiled into the app.
/// </summary>
public static class LicenseKeys
{
    /// <summary>Marks the paired dev/test key.</summary>
    public const bool IsTestKey = true;

    /// <summary>
    /// PEM text with explicit newlines between the header, the base64 lines and the footer; only
    /// the public half lives in the app, so it can check signatures but not create them.
    /// </summary>
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0GLEpCCagAm89SM0cwlf1u1Dx/Qe\n" +
        "CZ8z5OO60DNPfGAjYrcQOSTMa5SC9ri7IjsXBLjtJVoftSIJ37DmRxw3qg==\n" +
        "-----END PUBLIC KEY-----";
}
