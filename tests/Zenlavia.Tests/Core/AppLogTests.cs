/*
 * Checks that AppLog writes into whatever folder Directory is set to and masks both a live secret
 * and a token= value in the message and exception text.
 */
using Zenlavia.Core;

namespace Zenlavia.Tests.Core;

/// <summary>AppLog.Directory is process-wide and the service tests set it too, so this runs alone.</summary>
[CollectionDefinition(nameof(AppLogTests), DisableParallelization = true)]
public sealed class AppLogSerial;

/// <summary>
/// The test points a process-wide setting at a temp folder, so it runs in its own non-parallel
/// collection and restores the old folder in finally.
/// </summary>
[Collection(nameof(AppLogTests))]
public sealed class AppLogTests
{
    [Fact]
    public void Log_lines_land_in_the_set_folder_with_secrets_masked()
    {
        var dir = Directory.CreateTempSubdirectory("zl-log-").FullName;
        var before = AppLog.Directory;
        // While this handle is undisposed its password is registered for masking, which is what
        // turns it into *** in the log line.
        using var secret = new SecretHandle("u", null, "Log-s3cret-42".ToCharArray(), CredentialKind.Password);
        try
        {
            AppLog.Directory = dir;
            AppLog.Error("connect failed for Log-s3cret-42", new IOException("token=abc"));
            Assert.Equal(dir, Path.GetDirectoryName(AppLog.CurrentFile));
            Assert.Contains("[ERROR] connect failed for ***: IOException: token=***", File.ReadAllText(AppLog.CurrentFile));
        }
        finally
        {
            AppLog.Directory = before;
            Directory.Delete(dir, true);
        }
    }
}
