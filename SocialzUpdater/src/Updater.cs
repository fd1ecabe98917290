/*
 * Applies a downloaded release to the app folder after the running app exits. Main reads a
 * manifest and an archive from beside its own executable. Updates checks the archive's size and
 * SHA-256 against the manifest, then unpacks only the entries listed in Files into a staging
 * folder. Main then waits for the given parent process to exit. Install backs up each existing
 * target file and swaps each new one in through a temporary file; on failure it restores the
 * backups in reverse order and rethrows. The same helpers fetch the manifest and archive over
 * HTTPS with redirects disabled and byte limits on reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace IxteTor
{
    /// <summary>
    /// Entry point of the separate updater executable. Its exit code is 2 for bad arguments, 1 for
    /// any later failure, and 0 once the app has been started again.
    /// </summary>
    static class Updater
    {
        /// <summary>
        /// Expects three arguments: the target folder, the parent process id, and that process's
        /// start time as UTC ticks.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 3) return 2;
            string root = Path.GetDirectoryName(Application.ExecutablePath);
            string target = Path.GetFullPath(args[0]);
            try
            {
                int parentId;
                long parentStart;
                if (!int.TryParse(args[1], out parentId) || !long.TryParse(args[2], out parentStart)) return 2;
                string manifestPath = Path.Combine(root, "release.json");
                string packagePath = Path.Combine(root, "package.zip");
                string unpacked = Path.Combine(root, "unpacked");
                ReleaseManifest release = Updates.Parse(File.ReadAllText(manifestPath));
                // Verification and extraction run before waiting on the parent, so a bad package
                // is reported while the app is still open and nothing in the target has been
                // touched.
                Updates.Verify(packagePath, release);
                Updates.Extract(packagePath, unpacked);
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, and the
                    // catch below treats that as the app having already exited.
                    using (Process parent = Process.GetProcessById(parentId))
                    {
                        // Comparing start times rejects an unrelated process that later reused the
                        // same id.
                        if (parent.StartTime.ToUniversalTime().Ticks != parentStart) throw new IOException("The app process changed. Please try updating again.");
                        // The wait lasts at most 120000 ms, which is two minutes.
                        if (!parent.WaitForExit(120000)) throw new IOException("Socialz is still open. No files were changed. Close it and try again.");
                    }
                }
                catch (ArgumentException) { }
                // A UTC timestamp plus a GUID gives each run a fresh backup folder, which Install
                // needs because its backup copies refuse to overwrite.
                string backup = Path.Combine(target, "Update backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                Updates.Install(unpacked, target, backup, null);
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(target, "IxteTor.exe"));
                psi.WorkingDirectory = target;
                psi.UseShellExecute = true;
                Process.Start(psi);
                return 0;
            }
            catch (Exception ex)
            {
                // One message covers every failure, including those Install has already rolled
                // back. The exception text is placed between the fixed sentences.
                MessageBox.Show("Socialz could not complete the update. Any replaced files were restored if possible. Your drafts and settings were not changed.\n\n" + ex.Message + "\n\nReopen Socialz from its usual folder. Backups are in the app's Update backups folder.", "Socialz update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    /// <summary>
    /// Holds the manifest fields. The lowercase names match the JSON keys that JavaScriptSerializer
    /// binds by name, and Parse checks every field before use.
    /// </summary>
    sealed class ReleaseManifest
    {
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }

    static class Updates
    {
        internal const string Version = "1.3.0";
        internal const string ManifestUrl = "https://socialz-updates.example/downloads/windows/latest.json";
        /// <summary>
        /// 32 &lt;&lt; 20 is 33,554,432 bytes (32 MiB), the largest accepted archive and the
        /// largest single unpacked file.
        /// </summary>
        internal const long MaxPackage = 32L << 20;
        /// <summary>
        /// The complete set of installable paths, relative to the app folder and written with
        /// forward slashes. Extract requires exactly these, and Install processes them in this
        /// order.
        /// </summary>
        internal static readonly string[] Files = new string[] {
            "IxteTor.exe","IxteTor.exe.config","SocialzUpdater.exe",
            "Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll",
            "runtimes/win-x64/native/WebView2Loader.dll","README.txt" };

        /// <summary>
        /// Returns the manifest only if every field passes. The version must parse as
        /// System.Version. The URL must be absolute https on the one allowed host, use the default
        /// port, and have no user info, query or fragment; its path must embed the version, so
        /// version 2.0.1 requires a path ending in -2.0.1.zip. sha256 must be 64 hex digits, and
        /// size must lie between 1 and MaxPackage.
        /// </summary>
        internal static ReleaseManifest Parse(string json)
        {
            ReleaseManifest m = new JavaScriptSerializer().Deserialize<ReleaseManifest>(json);
            Uri uri;
            if (m == null || !System.Version.TryParse(m.version, out _) || !Uri.TryCreate(m.url, UriKind.Absolute, out uri) ||
                uri.Scheme != "https" || uri.Host != "socialz.selrovan.co.uk" || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
                uri.AbsolutePath != "/downloads/windows/Socialz-Windows-" + m.version + ".zip" ||
                m.sha256 == null || !Regex.IsMatch(m.sha256, @"\A[0-9a-fA-F]{64}\z") || m.size < 1 || m.size > MaxPackage)
                throw new InvalidDataException("The update information is not valid. No files were changed.");
            return m;
        }
        static HttpClient Client()
        {
            // Sets the process-wide protocol to TLS 1.2 each time a client is built.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // With redirects off, a 3xx answer reaches the caller unchanged and fails its OK
            // status check.
            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false };
            return new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(3) };
        }
        internal static async Task<ReleaseManifest> CheckAsync()
        {
            using (HttpClient client = Client()) using (HttpResponseMessage response = await client.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("The update service is unavailable. Please try again later.");
                using (Stream s = await response.Content.ReadAsStreamAsync()) using (MemoryStream m = new MemoryStream())
                {
                    // Caps the manifest body at 16384 bytes before it is decoded as UTF-8.
                    await CopyLimited(s, m, 16384);
                    return Parse(Encoding.UTF8.GetString(m.ToArray()));
                }
            }
        }
        internal static async Task DownloadAsync(ReleaseManifest release, string destination)
        {
            // Serializing and reparsing reruns every Parse check on a manifest the caller may have
            // changed since CheckAsync returned it.
            Parse(new JavaScriptSerializer().Serialize(release));
            using (HttpClient client = Client()) using (HttpResponseMessage response = await client.GetAsync(release.url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("The download failed. Your current app is unchanged.");
                using (Stream input = await response.Content.ReadAsStreamAsync()) using (FileStream output = File.Create(destination))
                    await CopyLimited(input, output, release.size);
            }
            // The copy only bounds the length from above. Verify then demands the exact size and
            // hash, so a short or altered file throws here.
            Verify(destination, release);
        }
        /// <summary>
        /// Throws as soon as the running total exceeds limit, before that chunk is written, so
        /// exactly limit bytes pass. With limit 16384, a read of 16384 bytes followed by 1 byte
        /// makes 16385 and throws.
        /// </summary>
        private static async Task CopyLimited(Stream input, Stream output, long limit)
        {
            byte[] buffer = new byte[65536]; long total = 0; int n;
            while ((n = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                total += n; if (total > limit) throw new InvalidDataException("The update download exceeds its expected size.");
                await output.WriteAsync(buffer, 0, n);
            }
        }
        internal static void Verify(string archive, ReleaseManifest release)
        {
            FileInfo info = new FileInfo(archive);
            // The length check comes first, so a file of the wrong size is never hashed.
            if (info.Length != release.size) throw new InvalidDataException("The update download is incomplete.");
            using (FileStream stream = File.OpenRead(archive)) using (SHA256 sha = SHA256.Create())
            {
                // BitConverter gives uppercase hex pairs joined by dashes. Removing the dashes
                // leaves 64 characters, compared without regard to case.
                string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (!hash.Equals(release.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The update checksum did not match. No files were changed.");
            }
        }
        internal static void Extract(string archive, string staging)
        {
            // seen ignores case, so two entries that differ only in case count as duplicates.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long expanded = 0;
            using (ZipArchive z = ZipFile.OpenRead(archive)) foreach (ZipArchiveEntry entry in z.Entries)
            {
                string name = entry.FullName;
                // Every entry must sit under the "IxteTor/" folder. The ordinal, case-sensitive
                // match means "ixtetor/" is rejected.
                if (!name.StartsWith("IxteTor/", StringComparison.Ordinal)) throw new InvalidDataException("Unexpected update folder.");
                // After the folder is stripped, the rest must match a Files entry exactly, case
                // included, because Array.IndexOf uses default equality. This also rejects
                // directory entries.
                name = name.Substring("IxteTor/".Length);
                if (Array.IndexOf(Files, name) < 0 || !seen.Add(name)) throw new InvalidDataException("Unexpected or duplicate file in update.");
                // entry.Length is the size the archive declares. The total is capped at 96 MiB,
                // and CopyLimited below stops any entry from producing more than it declared.
                expanded += entry.Length; if (expanded > 96L << 20 || entry.Length > MaxPackage) throw new InvalidDataException("Expanded update is too large.");
                string destination = SafeFile(staging, name); Directory.CreateDirectory(Path.GetDirectoryName(destination));
                using (Stream input = entry.Open()) using (FileStream output = File.Create(destination))
                    CopyLimited(input, output, entry.Length).GetAwaiter().GetResult();
            }
            // Every accepted name is unique and comes from Files, so an equal count means all
            // eight files were present.
            if (seen.Count != Files.Length) throw new InvalidDataException("The update package is missing required files.");
        }
        /// <summary>
        /// Maps a listed name to a full path under root. It throws if the result leaves root, or if
        /// the path or any ancestor up to the drive root exists as a reparse point such as a
        /// symbolic link or junction.
        /// </summary>
        internal static string SafeFile(string root, string name)
        {
            if (Array.IndexOf(Files, name) < 0) throw new InvalidDataException("File is not part of the application.");
            // Appending exactly one separator lets the prefix check reject sibling folders;
            // without it, C:\App would match C:\App2\file.
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid update destination.");
            for (string p = full; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
                if ((Directory.Exists(p) || File.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Updates cannot be installed through linked folders. Extract the app to a normal writable folder first.");
            return full;
        }
        /// <summary>
        /// staging holds the extracted files, root is the app folder, and backup must not already
        /// hold these names. afterReplace, when given, receives the number of files replaced so
        /// far.
        /// </summary>
        internal static void Install(string staging, string root, string backup, Action<int> afterReplace)
        {
            List<string> replaced = new List<string>(); HashSet<string> existing = new HashSet<string>();
            // This first pass checks that each file is staged and backs up each existing one
            // before anything in root changes.
            foreach (string name in Files)
            {
                string oldFile = SafeFile(root, name);
                if (!File.Exists(SafeFile(staging, name))) throw new IOException("Staged update is incomplete.");
                if (File.Exists(oldFile)) { string backupFile = SafeFile(backup, name); Directory.CreateDirectory(Path.GetDirectoryName(backupFile)); File.Copy(oldFile, backupFile, false); existing.Add(name); }
            }
            // On any failure, the catch undoes the recorded swaps in reverse order. It copies a
            // backup back over a file that existed before, or deletes a newly added one, then
            // rethrows.
            try
            {
                foreach (string name in Files)
                {
                    // The temporary file sits beside its destination, so Replace or Move stays
                    // within one folder. The finally block removes it if the swap did not consume
                    // it.
                    string destination = SafeFile(root, name), temp = destination + ".socialz-update-" + Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    try
                    {
                        File.Copy(SafeFile(staging, name), temp, false);
                        if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                    // A name is recorded only after its swap succeeds, so rollback touches only
                    // files that were actually replaced.
                    replaced.Add(name); if (afterReplace != null) afterReplace(replaced.Count);
                }
            }
            catch { replaced.Reverse(); foreach (string name in replaced) { string destination = SafeFile(root, name); if (existing.Contains(name)) File.Copy(SafeFile(backup, name), destination, true); else File.Delete(destination); } throw; }
        }
    }
}
