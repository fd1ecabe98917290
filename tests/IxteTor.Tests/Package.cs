/*
 * Builds update packages and install folders for the tests inside a fresh temporary folder per
 * instance, deleted with all its contents on Dispose. Zip writes one archive entry per name, with
 * bytes from the content callback or else the text "new " plus the entry name. Folder writes files
 * holding "old " plus their path, so a test can read which version of a file ended up where.
 * Entries gives the package's file list under IxteTor/, and Manifest describes an archive by
 * version, download address, SHA-256 and length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace IxteTor.Tests;

/// <summary>Builds update packages in a temporary folder, as the update service serves them.</summary>
public abstract class PackageFolder : IDisposable {
    protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ixtetor-tests", Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(Dir, true);

    protected string Zip(string name, IEnumerable<string> entries, Func<string, byte[]?>? content = null) {
        string path = Path.Combine(Dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (string entry in entries) {
            using var stream = zip.CreateEntry(entry).Open();
            byte[] bytes = content?.Invoke(entry) ?? System.Text.Encoding.UTF8.GetBytes("new " + entry);
            stream.Write(bytes, 0, bytes.Length);
        }
        return path;
    }

    protected static IEnumerable<string> Entries() {
        foreach (string file in Updates.Files) yield return "IxteTor/" + file;
    }

    private protected static ReleaseManifest Manifest(string archive, string version = "1.3.3") {
        using var stream = File.OpenRead(archive);
        using var sha = SHA256.Create();
        // BitConverter gives dash-separated uppercase pairs, and dropping the dashes leaves plain
        // 64-digit uppercase hex.
        return new ReleaseManifest { version = version, url = "https://socialz.selrovan.co.uk/downloads/windows/Socialz-Windows-" + version + ".zip", sha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), size = new FileInfo(archive).Length };
    }

    protected string Folder(string name, params string[] files) {
        string root = Directory.CreateDirectory(Path.Combine(Dir, name)).FullName;
        foreach (string file in files) {
            string path = Path.Combine(root, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "old " + file);
        }
        return root;
    }
}
