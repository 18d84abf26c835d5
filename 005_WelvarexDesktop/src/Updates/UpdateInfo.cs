namespace Welvarex.Desktop.Updates;

/// <summary>
/// The newest available version and its installer package.
/// </summary>
public sealed record UpdateInfo(
    Version Version,
    string VersionText,
    Uri PackageUrl,
    string Sha256,
    string Notes,
    bool Mandatory,
    long Size);
