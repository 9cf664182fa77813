/*
 * Covers small Core rules: how secret registration counts holders, including under concurrent
 * unregistering, how QuickConnect parses and ranks host text, how DisplaySizing turns a tab size
 * and DPI scale into an even-pixel RDP size, and that SingleInstance grants a data folder to only
 * one holder.
 */
using Zenlavia.Core;

namespace Zenlavia.Tests.Core;

public sealed class CoreRulesTests
{
    [Fact]
    public void Registered_secret_is_masked_until_its_last_handle_is_disposed()
    {
        // Two handles for the same secret register it twice; the second Dispose of first must not
        // drop the registration still held by second.
        var first = new SecretHandle("bob", null, "Pa55-word-xyz".ToCharArray(), CredentialKind.Password);
        var second = new SecretHandle("bob", null, "Pa55-word-xyz".ToCharArray(), CredentialKind.Password);
        // token=abc is masked even though it was never registered, so key=value tokens are masked
        // independently of registration.
        Assert.Equal("login *** ok, token=***", Redactor.Redact("login Pa55-word-xyz ok, token=abc"));
        first.Dispose();
        first.Dispose();
        Assert.Equal("login *** ok", Redactor.Redact("login Pa55-word-xyz ok"));
        second.Dispose();
        Assert.Equal("login Pa55-word-xyz ok", Redactor.Redact("login Pa55-word-xyz ok"));
        // After disposal the secret can no longer be read.
        Assert.Throws<ObjectDisposedException>(() => second.Secret.Length);
    }

    [Fact]
    public void Concurrent_holders_of_one_secret_keep_its_count()
    {
        using var held = new SecretHandle("bob", null, "Race-s3cret-77".ToCharArray(), CredentialKind.Password);
        // One million manual registrations plus the held handle are followed by four threads each
        // unregistering 250,000 times; if no decrement is lost the count falls back to one, so the
        // text stays masked until held is disposed.
        for (var i = 0; i < 1000000; i++) Redactor.Register("Race-s3cret-77");
        var start = new Barrier(4);
        var threads = Enumerable.Range(0, 4).Select(_ => new Thread(() =>
        {
            start.SignalAndWait();
            for (var i = 0; i < 250000; i++) Redactor.Unregister("Race-s3cret-77");
        })).ToList();
        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());
        Assert.Equal("x *** y", Redactor.Redact("x Race-s3cret-77 y"));
        held.Dispose();
        Assert.Equal("x Race-s3cret-77 y", Redactor.Redact("x Race-s3cret-77 y"));
    }

    /// <summary>
    /// The user is split off at the last @ ("a@b@host:22" gives user "a@b"), a bracketed IPv6
    /// address may carry a scheme, port and trailing slash, and a bare IPv6 address is not split on
    /// its colons.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.5:3390", "10.0.0.5", 3390, null)]
    [InlineData("admin@srv-01", "srv-01", null, "admin")]
    [InlineData("a@b@host:22", "host", 22, "a@b")]
    [InlineData("rdp://[::1]:3389/", "::1", 3389, null)]
    [InlineData("fe80::1", "fe80::1", null, null)]
    public void Quick_connect_parses_user_host_and_port(string text, string host, int? port, string? user)
        => Assert.Equal(new QuickTarget(host, port, user), QuickConnect.Parse(text));

    /// <summary>
    /// Rejected: spaces, an empty user, port 0 or above 65535, text after the closing bracket, and
    /// a character not allowed in a host name.
    /// </summary>
    [Theory]
    [InlineData("host name")]
    [InlineData("@host")]
    [InlineData("host:0")]
    [InlineData("host:70000")]
    [InlineData("[::1]x")]
    [InlineData("ho$t")]
    public void Quick_connect_rejects_what_cannot_be_connected_to(string text) => Assert.Null(QuickConnect.Parse(text));

    [Fact]
    public void Quick_connect_ranks_exact_then_prefix_then_substring()
    {
        // For "srv": the exact name ranks first, then the prefix match "srv-2", then the substring
        // match "backup-srv"; "db" matches nowhere and is dropped.
        var hosts = new[] { ("backup-srv", "10.0.0.9"), ("srv", "10.0.0.1"), ("srv-2", "10.0.0.2"), ("db", "10.0.0.3") };
        var names = QuickConnect.Match(hosts, "srv", h => h.Item1, h => h.Item2).Select(h => h.Item1);
        Assert.Equal(["srv", "srv-2", "backup-srv"], names);
        // A blank query matches all four hosts.
        Assert.Equal(4, QuickConnect.Match(hosts, " ", h => h.Item1, h => h.Item2).Count());
    }

    [Fact]
    public void Rdp_window_size_follows_the_tab_and_dpi_in_even_pixels()
    {
        // 1001 × 1.5 = 1501.5 becomes the even 1500, and 700 × 1.5 = 1050; a NaN width falls back
        // to the minimum, 10,000 is capped at Max and a height of 10 is raised to MinHeight.
        Assert.Equal((1500, 1050), DisplaySizing.Target(1001, 700, 1.5));
        Assert.Equal((DisplaySizing.MinWidth, DisplaySizing.MinHeight), DisplaySizing.Target(double.NaN, 700, 1));
        Assert.Equal((DisplaySizing.Max, DisplaySizing.MinHeight), DisplaySizing.Target(10_000, 10, 1));
        // A 6-pixel change in width is not enough to resize, while an 8-pixel change in height is.
        Assert.False(DisplaySizing.ShouldResize((1500, 1050), (1506, 1050)));
        Assert.True(DisplaySizing.ShouldResize((1500, 1050), (1500, 1058)));
    }

    [Fact]
    public void Only_one_instance_holds_a_data_folder()
    {
        // The same path with a trailing separator counts as the same folder, so second is refused
        // while the "-other" folder gets its own first holder.
        var dir = Path.Combine(Path.GetTempPath(), "zl-inst-" + Guid.NewGuid().ToString("N"));
        using var first = new SingleInstance(dir);
        using var second = new SingleInstance(dir + Path.DirectorySeparatorChar);
        using var other = new SingleInstance(dir + "-other");
        Assert.Equal((true, false, true), (first.IsFirst, second.IsFirst, other.IsFirst));
    }
}
