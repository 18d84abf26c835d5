/*
 * Checks a JSON version document for a newer client, downloads and verifies its zip package, and
 * hands the file swap to a hidden PowerShell helper. CheckAsync fetches the document and Parse
 * turns it into an UpdateInfo or null; DownloadAsync streams that package into a per-version
 * folder under the work root and returns the folder that holds the executable. LaunchInstaller
 * then writes the script from BuildScript into the same work root and starts it against that
 * folder. The caller has to exit afterwards, because the script waits for this process to end
 * before copying.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Welvarex.Desktop.Updates;

/// <summary>
/// Updates the desktop client in place from the published version information.
/// </summary>
/// <remarks>
/// <para>
/// <b>Where the information comes from.</b> A JSON document at
/// <see cref="InfoAddress"/> names the published version, the package address
/// (optionally inside a platform object such as <c>windows</c>), an optional
/// SHA-256 digest and release notes. A version check is one anonymous GET.
/// </para>
/// <para>
/// <b>Why the application is swapped by a helper program.</b> A process cannot
/// replace its own executable: Windows keeps the image file locked while the
/// process runs. <see cref="LaunchInstaller"/> therefore writes a small
/// PowerShell script into the work folder and starts it hidden; the application
/// is expected to exit right after. The script waits for the process to release
/// its files, copies the unpacked package folder over the installation with
/// <c>robocopy /E</c> — which replaces the executable files and every runtime
/// assembly but never deletes user data, profiles or the session file — and
/// starts the new version. If the installation folder is not writeable (for
/// example <c>Program Files</c> without elevation) the update aborts with a
/// message pointing at a reinstallation instead of failing half-way.
/// </para>
/// <para>
/// <b>Security.</b> Only https download addresses are accepted. When the
/// version information publishes the package's SHA-256, the download is hashed
/// while it is written and a mismatch aborts before anything is unpacked or
/// replaced.
/// </para>
/// </remarks>
public sealed class UpdateService
{
    /// <summary>The default version information address.</summary>
    public const string InfoAddress = "https://updates.example/app/desktop/info.json";

    /// <summary>
    /// Keys are tried in this order and the first one present with a usable value wins, so an
    /// earlier key overrides a later one.
    /// </summary>
    private static readonly string[] UrlKeys = ["url", "download_url", "downloadUrl", "download", "file", "package"];

    private static readonly string[] ShaKeys = ["sha256", "checksum", "hash", "sha-256"];

    private static readonly string[] NotesKeys = ["notes", "changelog", "release_notes", "releaseNotes", "description", "changes"];

    /// <summary>
    /// Only the first of these keys whose value is a JSON object is used as the platform container;
    /// keys holding strings or arrays are skipped.
    /// </summary>
    private static readonly string[] PlatformKeys = ["windows", "win", "win-x64", "win64"];

    /// <summary>
    /// Shared by CheckAsync and DownloadAsync; the static members never touch it.
    /// </summary>
    private readonly HttpClient _http;

    private readonly Uri _infoUri;

    /// <summary>Creates one.</summary>
    /// <param name="http">The client (a new, timeout-limited one when omitted).</param>
    /// <param name="infoAddress">The version information address (defaults to <see cref="InfoAddress"/>).</param>
    public UpdateService(HttpClient? http = null, string? infoAddress = null)
    {
        // A supplied client is used as is, with its own timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        _infoUri = new Uri(infoAddress ?? InfoAddress);
        // The user agent is only added when the client carries none, so a caller's header is kept.
        if (_http.DefaultRequestHeaders.UserAgent.Count == 0)
        {
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("Welvarex-Desktop-Updater/" + CurrentVersionText);
        }
    }

    /// <summary>The version of the running client as text.</summary>
    public static string CurrentVersionText
    {
        get
        {
            AssemblyInformationalVersionAttribute? attribute = (Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly)
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            // Build metadata after '+' is dropped, so "2.4.1+abc" gives "2.4.1"; without the
            // attribute the text falls back to "1.0.0".
            return attribute?.InformationalVersion.Split('+')[0] ?? "1.0.0";
        }
    }

    /// <summary>The version of the running client.</summary>
    public static Version CurrentVersion => TryParseVersion(CurrentVersionText) ?? new Version(1, 0, 0);

    /// <summary>Parses a version out of text such as "v1.2.3-beta".</summary>
    /// <param name="text">The text.</param>
    /// <returns>The version, or <c>null</c>.</returns>
    public static Version? TryParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only a leading v or V is stripped, so "v1.2.3-beta" becomes "1.2.3-beta" before the
        // suffix cut below.
        string value = text.Trim().TrimStart('v', 'V');
        // The cut only applies at position 1 or later; text that starts with '-' is left whole and
        // then fails to parse.
        int cut = value.IndexOfAny(['-', '+', ' ']);
        if (cut > 0) value = value[..cut];
        if (Version.TryParse(value, out Version? version)) return version;
        // Version.TryParse needs at least two components, so a bare "2" lands here and becomes
        // Version(2, 0); anything else non-numeric yields null.
        return int.TryParse(value, out int major) ? new Version(major, 0) : null;
    }

    /// <summary>Reads what is published, without downloading anything.</summary>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <param name="current">The version to compare with (the running client when omitted).</param>
    /// <returns>The newer version, or <c>null</c> when there is none.</returns>
    public async Task<UpdateInfo?> CheckAsync(
        CancellationToken cancellationToken = default,
        Version? current = null)
    {
        using HttpResponseMessage response = await _http.GetAsync(_infoUri, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Passing a version lets callers compare against something other than the running client.
        Version installed = current ?? CurrentVersion;
        return Parse(json, _infoUri, installed);
    }

    /// <summary>Reads a version information document into a newer version.</summary>
    /// <param name="json">The document.</param>
    /// <param name="baseUri">The address the document was read from (for relative download links).</param>
    /// <param name="current">The installed version.</param>
    /// <returns>The newer version, or <c>null</c> when the document describes no newer one.</returns>
    public static UpdateInfo? Parse(string json, Uri baseUri, Version current)
    {
        JsonElement root;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // Clone copies the root out of the pooled document, which is disposed when the using
            // block ends; without it root would be unusable afterwards.
            root = document.RootElement.Clone();
        }
        catch (JsonException exception)
        {
            throw new UpdateException("The version information is not valid JSON.", exception);
        }
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new UpdateException("The version information has an unexpected format.");
        }

        // Both a missing version key and unparsable version text end in the same exception.
        string versionText = Read(root, "version", "latest", "tag_name", "name")
            ?? throw new UpdateException("The version information does not contain a version.");
        Version version = TryParseVersion(versionText)
            ?? throw new UpdateException("The version information does not contain a version.");
        // An equal or older published version means there is nothing to install, and nothing after
        // this point is checked.
        if (version <= current)
        {
            return null;
        }

        JsonElement container = root;
        foreach (string key in PlatformKeys)
        {
            JsonElement? found = Find(root, key);
            if (found is { ValueKind: JsonValueKind.Object } platform)
            {
                container = platform;
                break;
            }
        }

        // The package address comes from the platform object first and falls back to the top
        // level; when no platform object exists, container is root and both reads are the same.
        string? url = Read(container, UrlKeys) ?? Read(root, UrlKeys);
        // A relative value is resolved against the document's address, so "pkg.zip" lands next to
        // the info document; the https check runs on the resolved address.
        if (url is null || !Uri.TryCreate(baseUri, url, out Uri? package) || package.Scheme != Uri.UriSchemeHttps)
        {
            throw new UpdateException("The version information has no secure download address.");
        }

        string? shaText = Read(container, ShaKeys) ?? Read(root, ShaKeys);
        string? sha = shaText?.Trim().ToLowerInvariant();
        // A missing or blank checksum simply disables verification; anything else must be exactly
        // 64 hex digits, compared after lower-casing.
        if (sha is { Length: > 0 } && (sha.Length != 64 || !sha.All(Uri.IsHexDigit)))
        {
            throw new UpdateException("The checksum in the version information is malformed.");
        }

        // Release notes prefer the top level over the platform object, the opposite of the address
        // and checksum order.
        string notes = Read(root, NotesKeys) ?? Read(container, NotesKeys) ?? string.Empty;
        // Only a JSON true counts; "true" as a string or 1 leaves the update optional.
        bool mandatory = Find(root, "mandatory") is { ValueKind: JsonValueKind.True } ||
                         Find(root, "required") is { ValueKind: JsonValueKind.True };

        // Size is read from the container only and becomes 0 when it is missing, fractional or too
        // large for a long; DownloadAsync uses it only as a progress fallback.
        long size = Find(container, "size") is { ValueKind: JsonValueKind.Number } number && number.TryGetInt64(out long value)
            ? value
            : 0;

        return new UpdateInfo(version, versionText.Trim(), package, string.IsNullOrEmpty(sha) ? null : sha,
            notes.Trim(), mandatory, size);
    }

    /// <summary>Finds a property, ignoring case.</summary>
    /// <param name="element">The object.</param>
    /// <param name="key">The key.</param>
    /// <returns>The value, or <c>null</c>.</returns>
    private static JsonElement? Find(JsonElement element, string key)
    {
        // Non-objects yield null, which makes Read skip the key rather than throw on
        // EnumerateObject.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // A linear scan where the first case-insensitive match wins, so of "URL" and "url" the one
        // earlier in the document is used.
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }
        return null;
    }

    /// <summary>Reads the first of several keys as text.</summary>
    /// <param name="element">The object.</param>
    /// <param name="keys">The keys to try.</param>
    /// <returns>The text, or <c>null</c>.</returns>
    private static string? Read(JsonElement element, params string[] keys)
    {
        foreach (string key in keys)
        {
            JsonElement? found = Find(element, key);
            if (found is null)
            {
                continue;
            }
            // Keys whose value is an object, boolean or null are passed over and the next key is
            // tried.
            JsonElement value = found.Value;
            if (value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
            if (value.ValueKind == JsonValueKind.Array)
            {
                // Release notes may arrive as a list of lines.
                return string.Join(Environment.NewLine, value.EnumerateArray().Select(v =>
                    v.ValueKind == JsonValueKind.String ? "• " + v.GetString() : v.ToString()));
            }
            if (value.ValueKind == JsonValueKind.Number)
            {
                // Numbers come back as their JSON text, so "version": 2 reads as "2" and then
                // parses to Version(2, 0).
                return value.ToString();
            }
        }
        return null;
    }

    /// <summary>Downloads the package, verifies it and unpacks it.</summary>
    /// <param name="update">What is to be downloaded.</param>
    /// <param name="workRoot">A working folder.</param>
    /// <param name="progress">Receives the progress between 0 and 1 when the size is known.</param>
    /// <param name="cancellationToken">Cancels the download.</param>
    /// <returns>The folder with the unpacked installation.</returns>
    public async Task<string> DownloadAsync(
        UpdateInfo update,
        string workRoot,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Each version gets its own folder named after its text, with directory separators
        // replaced so the text cannot open subfolders.
        string folder = Path.Combine(workRoot, update.VersionText.Replace(Path.DirectorySeparatorChar, '_'));
        if (Directory.Exists(folder))
        {
            // Leftovers from an earlier attempt for the same version are removed first, so
            // extraction starts from an empty folder.
            Directory.Delete(folder, true);
        }
        Directory.CreateDirectory(folder);
        string zipPath = Path.Combine(folder, "package.zip");

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // instead of being buffered in memory first.
            using (HttpResponseMessage response = await _http
                .GetAsync(update.PackageUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new UpdateException($"The update could not be downloaded (server answered {(int)response.StatusCode}).");
                }
                // Content-Length wins over the advertised size; when both are missing or zero,
                // total is 0 and no progress is reported.
                long total = response.Content.Headers.ContentLength ?? update.Size;
                await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using FileStream file = File.Create(zipPath);
                using var hash = SHA256.Create();
                byte[] buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // The hash is fed the same bytes as the file, so the package is read only
                    // once; the null output buffer means no copy is produced.
                    hash.TransformBlock(buffer, 0, read, null, 0);
                    done += read;
                    if (total > 0)
                    {
                        // The clamp keeps progress at 1 when the server sends more bytes than
                        // announced.
                        progress?.Report(Math.Min(1.0, (double)done / total));
                    }
                }
                // An empty final block closes the hash so that Hash becomes available.
                hash.TransformFinalBlock([], 0, 0);
                string? expected = update.Sha256;
                // Convert.ToHexString gives upper case while the expected digest is lower-cased,
                // hence the case-insensitive compare.
                if (expected is not null && !string.Equals(Convert.ToHexString(hash.Hash!), expected, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UpdateException("The downloaded update is damaged (checksum mismatch). Nothing was installed.");
                }
            }

            // The zip stream is disposed when the block above ends, so the archive is closed
            // before it is extracted and deleted.
            string extracted = Path.Combine(folder, "files");
            ZipFile.ExtractToDirectory(zipPath, extracted, true);
            File.Delete(zipPath);
            return FindAppRoot(extracted)
                ?? throw new UpdateException("The update package does not contain Welvarex.Desktop.exe.");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            throw new UpdateException("The update could not be downloaded or unpacked: " + exception.Message, exception);
        }
    }

    /// <summary>Finds the folder that directly contains the application.</summary>
    /// <param name="extracted">The unpacked folder.</param>
    /// <returns>The folder path, or <c>null</c>.</returns>
    public static string? FindAppRoot(string extracted)
    {
        // Only the extracted folder itself and its direct subfolders are searched; an executable
        // nested deeper yields null.
        if (File.Exists(Path.Combine(extracted, "Welvarex.Desktop.exe")))
        {
            return extracted;
        }
        return Directory.GetDirectories(extracted)
            .FirstOrDefault(d => File.Exists(Path.Combine(d, "Welvarex.Desktop.exe")));
    }

    /// <summary>The helper program that replaces the application after it exited.</summary>
    /// <returns>The script text (a PowerShell script).</returns>
    public static string BuildScript() => """
        param([int]$ProcessId, [string]$Source, [string]$Target, [string]$Exe, [string]$Log, [string]$Cleanup = '')
        $ErrorActionPreference = 'Continue'
        function Write-Log($m) { try { Add-Content -LiteralPath $Log -Value ("{0:s} {1}" -f (Get-Date), $m) } catch {} }
        Write-Log "waiting for process $ProcessId"
        try { Wait-Process -Id $ProcessId -Timeout 90 -ErrorAction SilentlyContinue } catch {}
        $copied = $false
        for ($i = 0; $i -lt 40 -and -not $copied; $i++) {
            robocopy $Source $Target /E /IS /IT /R:1 /W:1 /NFL /NDL /NJH /NJS /NP | Out-Null
            if ($LASTEXITCODE -lt 8) { $copied = $true } else { Write-Log "copy attempt $i failed ($LASTEXITCODE)"; Start-Sleep -Seconds 1 }
        }
        Write-Log "copied: $copied"
        Start-Process -FilePath $Exe
        # Only the downloaded version folder is removed, and only when it lies inside the update work folder.
        if ($copied -and $Cleanup -and (Test-Path -LiteralPath $Cleanup) -and $Cleanup.Contains('updates')) {
            try { Remove-Item -LiteralPath $Cleanup -Recurse -Force } catch { Write-Log "cleanup failed: $($_.Exception.Message)" }
        }
        """;

    /// <summary>Starts the helper that replaces the application once it has exited.</summary>
    /// <param name="stagedRoot">The unpacked new version.</param>
    /// <param name="workRoot">The working folder.</param>
    public static void LaunchInstaller(string stagedRoot, string workRoot)
    {
        string? exe = Environment.ProcessPath;
        if (exe is null)
        {
            throw new UpdateException("The application path is unknown.");
        }
        // Under the dotnet host, ProcessPath points at dotnet itself, and restarting or replacing
        // that would be wrong.
        if (string.Equals(Path.GetFileNameWithoutExtension(exe), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateException("Updating is only possible in the installed application, not in a development run.");
        }
        string target = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        try
        {
            // A throwaway file proves write access before any script is started, so an unwritable
            // folder fails here and not half-way through the copy.
            string probe = Path.Combine(target, ".update-write-test");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException("The application folder is not writable. Install Welvarex Desktop in a folder you own (for example under your user profile) to update it in place.", exception);
        }

        // The cleanup argument may only ever point at the downloaded version
        // folder inside the work folder — never at the update work folder itself
        // and never at the installation. It is climbed from the staged root
        // until its parent is the work folder.
        string workFull = Path.GetFullPath(workRoot).TrimEnd(Path.DirectorySeparatorChar);
        // With work root W and staged root W\1.2.0\files\app, the loop climbs to W\1.2.0\files and
        // then to W\1.2.0, whose parent is W, so the cleanup target is W\1.2.0.
        string cleanup = Path.GetFullPath(stagedRoot);
        while (true)
        {
            string? parent = Path.GetDirectoryName(cleanup);
            // The length test also stops the climb for paths outside the work root, which then
            // fail the prefix check below.
            if (parent is null || string.Equals(parent, workFull, StringComparison.OrdinalIgnoreCase) ||
                parent.Length <= workFull.Length)
            {
                break;
            }
            cleanup = parent;
        }
        // A staged root equal to or outside the work root leaves an empty cleanup argument, which
        // makes the script skip removal.
        if (!cleanup.StartsWith(workFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            cleanup = string.Empty;
        }

        Directory.CreateDirectory(workRoot);
        string script = Path.Combine(workRoot, "apply-update.ps1");
        // The byte-order mark makes Windows PowerShell read the script as UTF-8 rather than the
        // ANSI code page, keeping non-ASCII paths intact.
        File.WriteAllText(script, BuildScript(), new UTF8Encoding(true));
        var start = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // ArgumentList quotes each value separately, so paths with spaces reach the script's
        // parameters intact.
        foreach (string argument in (IEnumerable<string>)[
            "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden",
            "-File", script,
            "-ProcessId", Environment.ProcessId.ToString(),
            "-Source", stagedRoot, "-Target", target, "-Exe", exe,
            "-Log", Path.Combine(workRoot, "update.log"),
            "-Cleanup", cleanup])
        {
            start.ArgumentList.Add(argument);
        }
        // The helper is not awaited; it runs on after this process exits.
        Process.Start(start);
    }

    /// <summary>The working folder of the installed client.</summary>
    /// <returns>The folder path.</returns>
    public static string DefaultWorkRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welvarex", "updates");
}
