/*
 * Reads and validates the release manifest, downloads the package under a byte cap and checks its
 * SHA-256, then expands and installs only the file names listed in Files. CheckAsync and
 * DownloadAsync both run each manifest through Parse, and DownloadAsync finishes with Verify.
 * Extract, SafeFile and Install all check names against Files and paths through SafeFile. Install
 * throws when the staging folder lacks any listed file, so a complete staging folder must exist
 * before it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace IxteTor;

/// <summary>
/// Holds the manifest fields that JavaScriptSerializer reads and writes. The window also saves this
/// object as release.json.
/// </summary>
internal sealed class ReleaseManifest {
    public string? version { get; set; }
    public string? url { get; set; }
    public string? sha256 { get; set; }
    public long size { get; set; }
}

internal static class Updates {
    internal const string Version = "1.3.2";
    internal const string ManifestUrl = "https://socialz.selrovan.co.uk/downloads/windows/latest.json";
    /// <summary>
    /// The cap is 32 MiB, and it limits both the declared package size and each extracted entry.
    /// </summary>
    internal const long MaxPackage = 33_554_432;
    internal static readonly string[] Files = new[] {
        "IxteTor.exe", "IxteTor.exe.config", "SocialzUpdater.exe",
        "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll",
        "WebView2Loader.dll", "runtimes/win-x64/native/WebView2Loader.dll", "README.txt"
    };

    internal static ReleaseManifest Parse(string json) {
        var release = new JavaScriptSerializer().Deserialize<ReleaseManifest>(json);
        // The archive path must contain this manifest's own version, so one version number cannot
        // point at another version's archive. Uri lowercases the host, so the exact comparison
        // still accepts mixed-case input. \A and \z reject a trailing newline after the 64 hex
        // digits.
        if (release == null || !System.Version.TryParse(release.version, out _) || !Uri.TryCreate(release.url, UriKind.Absolute, out Uri url) ||
            url.Scheme != Uri.UriSchemeHttps || url.Host != "socialz.selrovan.co.uk" || !url.IsDefaultPort ||
            !string.IsNullOrEmpty(url.UserInfo) || !string.IsNullOrEmpty(url.Query) || !string.IsNullOrEmpty(url.Fragment) ||
            url.AbsolutePath != "/downloads/windows/Socialz-Windows-" + release.version + ".zip" ||
            release.sha256 == null || !Regex.IsMatch(release.sha256, "\\A[0-9a-fA-F]{64}\\z") || release.size < 1 || release.size > MaxPackage)
            throw new InvalidDataException("The update information is not valid. No files were changed.");
        return release;
    }

    private static HttpClient Client() {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // With redirects off, a 3xx response reaches the callers as a non-200 status and is
        // rejected, so content comes only from the requested URL.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        client.Timeout = TimeSpan.FromMinutes(3);
        return client;
    }

    internal static async Task<ReleaseManifest> CheckAsync() {
        using var client = Client();
        using var response = await client.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead);
        if (response.StatusCode != HttpStatusCode.OK) throw new IOException("The update service is unavailable. Please try again later.");
        using var input = await response.Content.ReadAsStreamAsync();
        using var output = new MemoryStream();
        // The manifest body is capped at 16 KiB before it is decoded and parsed.
        await CopyLimited(input, output, 16_384);
        return Parse(Encoding.UTF8.GetString(output.ToArray()));
    }

    internal static async Task DownloadAsync(ReleaseManifest release, string destination) {
        // Round-trips the manifest through Parse, so any object passed in gets the same validation
        // as a freshly fetched one.
        Parse(new JavaScriptSerializer().Serialize(release));
        using var client = Client();
        using var response = await client.GetAsync(release.url!, HttpCompletionOption.ResponseHeadersRead);
        if (response.StatusCode != HttpStatusCode.OK) throw new IOException("The download failed. Your current app is unchanged.");
        using (var input = await response.Content.ReadAsStreamAsync())
        using (var output = File.Create(destination)) {
            // A body longer than the manifest size aborts the copy, and Verify then requires the
            // exact length and hash.
            await CopyLimited(input, output, release.size);
        }
        Verify(destination, release);
    }

    private static async Task CopyLimited(Stream input, Stream output, long limit) {
        byte[] buffer = new byte[64 * 1024]; long total = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0) {
            // The total is checked before the write, so the chunk that crosses the limit is never
            // written. With a limit of 100 and two reads of 64 bytes, the second read makes the
            // total 128, which throws with only 64 bytes written.
            total += read; if (total > limit) throw new InvalidDataException("The update download exceeds its expected size.");
            await output.WriteAsync(buffer, 0, read);
        }
    }

    internal static void Verify(string archive, ReleaseManifest release) {
        // The cheap length check runs before hashing. BitConverter gives dash-separated uppercase
        // pairs, so the dashes are removed and the hex is compared ignoring case.
        if (new FileInfo(archive).Length != release.size) throw new InvalidDataException("The update download is incomplete.");
        using var stream = File.OpenRead(archive);
        using var sha = SHA256.Create();
        if (!BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").Equals(release.sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update checksum did not match. No files were changed.");
    }

    internal static void Extract(string archive, string staging) {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        using var zip = ZipFile.OpenRead(archive);
        foreach (var entry in zip.Entries) {
            string name = entry.FullName;
            // Every entry must sit under the IxteTor/ folder. A folder entry leaves an empty name,
            // which fails the Files lookup below.
            if (!name.StartsWith("IxteTor/", StringComparison.Ordinal)) throw new InvalidDataException("Unexpected update folder.");
            name = name.Substring("IxteTor/".Length);
            if (Array.IndexOf(Files, name) < 0 || !seen.Add(name)) throw new InvalidDataException("Unexpected or duplicate file in update.");
            total += entry.Length;
            // Each entry's declared length is checked, and the running total is capped at 96 MiB.
            // CopyLimited then stops any entry that expands past its declared length.
            if (total > 96L * 1024 * 1024 || entry.Length > MaxPackage) throw new InvalidDataException("Expanded update is too large.");
            string destination = SafeFile(staging, name);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = entry.Open(); using var output = File.Create(destination);
            CopyLimited(input, output, entry.Length).GetAwaiter().GetResult();
        }
        // Every accepted name is both listed and unique, so a count equal to Files.Length means
        // that every listed file was extracted.
        if (seen.Count != Files.Length) throw new InvalidDataException("The update package is missing required files.");
    }

    internal static string SafeFile(string root, string name) {
        if (Array.IndexOf(Files, name) < 0) throw new InvalidDataException("File is not part of the application.");
        // Ending root with exactly one separator keeps a sibling such as C:\app2 from passing the
        // prefix test for C:\app.
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid update destination.");
        // Walks from the target up to the drive root and rejects any existing part that is a
        // symbolic link or junction. GetDirectoryName returns null at the root, which ends the
        // loop.
        for (string? scan = full; !string.IsNullOrEmpty(scan); scan = Path.GetDirectoryName(scan))
            if ((Directory.Exists(scan) || File.Exists(scan)) && (File.GetAttributes(scan) & FileAttributes.ReparsePoint) != 0) throw new IOException("Updates cannot be installed through linked folders. Extract the app to a normal writable folder first.");
        return full;
    }

    internal static void Install(string staging, string root, string backup, Action<int>? afterReplace) {
        var replaced = new List<string>(); var hadOriginal = new HashSet<string>();
        foreach (var file in Files) {
            string destination = SafeFile(root, file);
            if (!File.Exists(SafeFile(staging, file))) throw new IOException("Staged update is incomplete.");
            // The first pass only checks the staging folder and backs up the current files, so a
            // failure here leaves the app untouched. The false flag means the backup folder must
            // not already hold these files.
            if (File.Exists(destination)) { string copy = SafeFile(backup, file); Directory.CreateDirectory(Path.GetDirectoryName(copy)!); File.Copy(destination, copy, false); hadOriginal.Add(file); }
        }
        try {
            foreach (var file in Files) {
                string destination = SafeFile(root, file);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // The staged file is first copied beside its target, so the swap happens within
                // the same folder. The finally clause removes that temporary copy if the swap did
                // not consume it.
                string replacement = destination + ".socialz-update-" + Guid.NewGuid().ToString("N");
                try {
                    File.Copy(SafeFile(staging, file), replacement, false);
                    if (File.Exists(destination)) File.Replace(replacement, destination, null); else File.Move(replacement, destination);
                } finally { if (File.Exists(replacement)) File.Delete(replacement); }
                replaced.Add(file);
                // Reports how many files have been swapped so far, from 1 up to the length of
                // Files.
                afterReplace?.Invoke(replaced.Count);
            }
        } catch {
            // Files are undone newest first. A file that had an original is restored from the
            // backup, and a file that was newly added is deleted. The failure is then rethrown.
            replaced.Reverse();
            foreach (var file in replaced) {
                var destination = SafeFile(root, file);
                if (hadOriginal.Contains(file)) File.Copy(SafeFile(backup, file), destination, true);
                else File.Delete(destination);
            }
            throw;
        }
    }
}
