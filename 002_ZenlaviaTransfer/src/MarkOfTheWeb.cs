namespace Zenlavia.Transfer;

/// <summary>
/// Stamps the Mark of the Web on saved files: the Zone.Identifier alternate data stream
/// that Windows writes on a browser download, so MotW-aware apps treat the file as coming
/// from the Internet zone (zone 3). A file system without alternate data streams makes the
/// stamp fail; that is tolerated and the saved file itself is unaffected.
/// </summary>
public static class MarkOfTheWeb
{
    /// <summary>
    /// Zone 3 is the Internet zone; CRLF line endings as Windows writes this stream.
    /// </summary>
    public const string Content = "[ZoneTransfer]\r\nZoneId=3\r\n";

    /// <summary>Returns false when the file could not be stamped (e.g. a file system
    /// without alternate data streams); the saved file itself is unaffected.</summary>
    public static bool Apply(string path)
    {
        try
        {
            // The ":Zone.Identifier" suffix names an alternate data stream of the file, not a
            // separate file.
            System.IO.File.WriteAllText(path + ":Zone.Identifier", Content);
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                                   or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }
}
