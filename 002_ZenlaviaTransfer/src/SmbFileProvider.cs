using System.Runtime.InteropServices;

namespace Zenlavia.Transfer;

/// <summary>
/// SMB/CIFS over a UNC share. SMB is just a file-system path, so this is
/// <see cref="LocalFileProvider"/> rooted at the share plus the connection and credential management
/// Windows needs before it can touch one.
///
/// A UNC share remembers one credential per server name for the whole Windows session, so connecting
/// with a username other than the one already in use is refused rather than silently reusing a
/// username (the workaround would be to disconnect the existing connection first).
/// </summary>
public sealed class SmbFileProvider : LocalFileProvider, IDisposable
{
    public override string Name => "SMB";

    /// <param name="shareRoot">A UNC path such as <c>\\server\share</c>.</param>
    /// <param name="userName">
    /// Null or empty uses the current Windows session rather than wiring credentials as cleartext.
    /// </param>
    /// <param name="password">
    /// Passed to WNetAddConnection2 as a buffer that is zeroed before this returns. A string would
    /// outlive that: strings are immutable and only collected.
    /// </param>
    public SmbFileProvider(string shareRoot, string? userName = null,
        ReadOnlySpan<char> password = default) : base(NormalizeRoot(shareRoot))
    {
        // With no username, no connection is made and _connected stays false, so Dispose leaves
        // the session alone.
        if (string.IsNullOrEmpty(userName)) return;

        // One zero-terminated UTF-16 buffer between here and the call. Zeroing a copy would leave an
        // intact one behind; the caller still owns `password` and is expected to clear it itself.
        var chars = new char[password.Length + 1];
        try
        {
            password.CopyTo(chars);
            var net = new NetResource { dwType = ResourceTypeDisk, lpRemoteName = Root };
            // The password is passed by reference to the first char, which avoids a marshalled
            // string copy that could not be zeroed.
            var code = WNetAddConnection2W(ref net, ref chars[0], userName, 0);
            if (code != NoError)
                throw new IOException(
                    "Could not connect to '" + Root + "': " + new System.ComponentModel.Win32Exception(code).Message);
            _connected = true;
        }
        finally
        {
            // Cleared whether or not the connection succeeded.
            Array.Clear(chars);
        }
    }

    /// <summary>
    /// Whether <see cref="Dispose"/> must drop a connection this instance made. An instance that used
    /// the existing session must not cancel it.
    /// </summary>
    private readonly bool _connected;
    private bool _disposed;

    /// <summary>Ends a connection made to a share.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // force drops the connection even while files on the share are still open.
        if (_connected) WNetCancelConnection2W(Root, 0, force: true);
    }

    private static string NormalizeRoot(string shareRoot)
    {
        if (!shareRoot.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException(
                @"An SMB share root must be a UNC path such as \\server\share.", nameof(shareRoot));
        // Trailing backslashes are removed, so "\\server\share\" and "\\server\share" give the
        // same root.
        return shareRoot.TrimEnd('\\');
    }

    #region Win32 (mpr.dll)

    private const int ResourceTypeDisk = 0x1;
    private const int NoError = 0;

    /// <summary>
    /// The field order and width must match the native NETRESOURCE layout, or the call reads the
    /// wrong fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string? lpLocalName;
        public string? lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WNetAddConnection2W(
        ref NetResource netResource, ref char password, string? userName, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WNetCancelConnection2W(
        string name, int flags, [MarshalAs(UnmanagedType.Bool)] bool force);

    #endregion
}
