/*
 * Rates an attachment as Dangerous, Suspicious or Normal from its file name and declared content
 * type, returning the first rule that matches, and separately turns an incoming name into a bare
 * file name for saving. Checks run in a fixed order, so executable evidence outranks type
 * mismatches, and those outrank risky-container extensions.
 */
using System.Collections.Generic;
using System.Linq;

namespace Welvarex.Application.Services;

/// <summary>
/// Classifies attachments before they are shown or launched, from the file
/// name's extension and the declared MIME type.
/// </summary>
public static class AttachmentSafetyChecker
{
    /// <summary>
    /// Extensions are held without the leading dot and compared ignoring case, matching how Check
    /// derives them.
    /// </summary>
    private static readonly HashSet<string> Executable = new(StringComparer.OrdinalIgnoreCase)
    {
        "exe", "msi", "bat", "cmd", "com", "scr", "pif", "vbs", "vbe", "js", "jse", "wsf", "wsh",
        "ps1", "psm1", "reg", "lnk", "jar", "hta", "cpl", "dll", "sys", "msc", "gadget", "sh",
        "bash", "command", "app", "appimage", "apk", "dmg", "pkg", "deb", "rpm", "run", "bin",
        "chm", "inf", "scf", "url", "application", "xll",
    };

    private static readonly HashSet<string> RiskyDocuments = new(StringComparer.OrdinalIgnoreCase)
    {
        "docm", "xlsm", "pptm", "dotm", "xlam", "ppam", "zip", "rar", "7z", "tar", "gz", "iso",
        "img", "vhd", "svg", "html", "htm",
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "gif", "bmp", "webp", "tif", "tiff",
    };

    /// <summary>
    /// Matched by prefix against the lowercased type, so parameters after the type still match.
    /// </summary>
    private static readonly string[] ExecutableMimeTypes =
    {
        "application/x-msdownload", "application/x-dosexec", "application/x-msdos-program",
        "application/x-executable", "application/x-sh", "application/x-bat",
        "application/vnd.microsoft.portable-executable", "application/x-ms-installer",
        "application/java-archive", "application/x-httpd-php",
    };

    public static AttachmentSafetyResult Check(string fileName, string contentType)
    {
        // This check runs before extension parsing, because the override character makes the
        // visible name differ from the real extension.
        if (fileName.Contains('\u202E'))
        {
            return new AttachmentSafetyResult(AttachmentRisk.Dangerous,
                "The file name uses a right-to-left override to disguise its real type.");
        }

        // Trailing dots and whitespace are stripped first, so "report.exe. " becomes "report.exe"
        // and yields "exe"; a name with no extension yields an empty string, which matches no set.
        var extension = Path.GetExtension(new string(fileName.Reverse()
            .SkipWhile(c => c == '.' || char.IsWhiteSpace(c)).Reverse().ToArray())).TrimStart('.');
        // A null type becomes empty, and lowercasing lets the ordinal prefix and equality checks
        // below ignore case.
        var mime = (contentType ?? string.Empty).Trim().ToLowerInvariant();

        // The extension is checked before the MIME type, so "a.exe" is Dangerous even when
        // declared as "image/png".
        if (Executable.Contains(extension))
        {
            return new AttachmentSafetyResult(AttachmentRisk.Dangerous,
                "'." + extension + "' files can run code on your computer.");
        }

        if (ExecutableMimeTypes.Any(t => mime.StartsWith(t, StringComparison.Ordinal)))
        {
            return new AttachmentSafetyResult(AttachmentRisk.Dangerous,
                "The declared content type is an executable program.");
        }

        // An empty or generic octet-stream type is not a mismatch; "photo.jpg" declared as
        // "text/html" is Suspicious.
        if (ImageExtensions.Contains(extension)
            && mime.Length > 0
            && !mime.StartsWith("image/", StringComparison.Ordinal)
            && mime != "application/octet-stream")
        {
            return new AttachmentSafetyResult(AttachmentRisk.Suspicious,
                "The file extension does not match its declared content type.");
        }

        if (string.Equals(extension, "pdf", StringComparison.OrdinalIgnoreCase)
            && mime.Length > 0 && mime != "application/pdf" && mime != "application/octet-stream")
        {
            return new AttachmentSafetyResult(AttachmentRisk.Suspicious,
                "The file extension does not match its declared content type.");
        }

        // This only runs after the mismatch checks, so a ".zip" with a harmless type still gets
        // the macro/hidden-content reason.
        if (RiskyDocuments.Contains(extension))
        {
            return new AttachmentSafetyResult(AttachmentRisk.Suspicious,
                "'." + extension + "' files can contain macros or hidden content.");
        }

        return new AttachmentSafetyResult(AttachmentRisk.Normal, null);
    }

    /// <summary>Strips path components and characters that are illegal on any file system.</summary>
    public static string SanitizeFileName(string fileName)
    {
        // Backslashes are turned into slashes so Windows-style directories are stripped on any
        // platform: "..\\dir\\a.txt" gives "a.txt".
        var name = Path.GetFileName(fileName.Replace('\\', '/'));
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }

        name = name.Replace("\u202E", string.Empty).Trim().TrimEnd('.');
        // A name that ends up empty falls back to "attachment"; for example "..." loses all its
        // trailing dots.
        return name.Length > 0 ? name : "attachment";
    }
}
