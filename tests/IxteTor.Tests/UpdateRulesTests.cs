/*
 * Checks the rules in Updates one at a time, each test in its own temporary folder from
 * PackageFolder: which manifests Parse accepts, that Verify checks length before hash, which
 * archives Extract refuses, how SafeFile resolves paths, and that Install undoes itself when it
 * fails.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace IxteTor.Tests;

/// <summary>The rules of UpdatePackage.cs that an update rests on.</summary>
public class UpdateRulesTests : PackageFolder {
    /// <summary>
    /// Mixed-case hex of the right length, which Parse accepts in the first case of the next test,
    /// so the letter case of the digits is not rejected.
    /// </summary>
    private const string Hash = "00112233445566778899aabbccddeeff00112233445566778899AABBCCDDEEFF";

    private static string Json(string version, string url, string? sha256 = Hash, long size = 10) =>
        "{\"version\":\"" + version + "\",\"url\":\"" + url + "\",\"sha256\":" + (sha256 == null ? "null" : "\"" + sha256 + "\"") + ",\"size\":" + size + "}";

    [Fact]
    public void ParseAcceptsOnlyTheArchiveOfItsOwnVersion() {
        const string url = "https://socialz.selrovan.co.uk/downloads/windows/Socialz-Windows-1.3.3.zip";
        Assert.Equal(10, Updates.Parse(Json("1.3.3", url)).size);
        // A size of exactly MaxPackage passes while MaxPackage + 1 fails below, so the limit is
        // inclusive.
        Assert.Equal(Updates.MaxPackage, Updates.Parse(Json("1.3.3", url, size: Updates.MaxPackage)).size);
        // Each manifest breaks one rule: no fields, a non-numeric version part, a relative or
        // plain http address, another host, a port, user info, a query, a fragment, a version that
        // differs from the one in the file name, a missing, 63-digit or non-hex hash, and a zero
        // or too large size.
        foreach (string json in new[] {
            "{}",
            Json("1.3.x", url.Replace("1.3.3", "1.3.x")),
            Json("1.3.3", "/downloads/windows/Socialz-Windows-1.3.3.zip"),
            Json("1.3.3", url.Replace("https:", "http:")),
            Json("1.3.3", url.Replace("socialz.", "socialz.evil.")),
            Json("1.3.3", url.Replace(".uk/", ".uk:8443/")),
            Json("1.3.3", url.Replace("https://", "https://user@")),
            Json("1.3.3", url + "?x=1"),
            Json("1.3.3", url + "#x"),
            Json("1.3.4", url),
            Json("1.3.3", url, sha256: null),
            Json("1.3.3", url, sha256: Hash.Substring(1)),
            Json("1.3.3", url, sha256: Hash.Replace('0', 'g')),
            Json("1.3.3", url, size: 0),
            Json("1.3.3", url, size: Updates.MaxPackage + 1),
        })
            Assert.Throws<InvalidDataException>(() => Updates.Parse(json));
    }

    [Fact]
    public void VerifyChecksTheSizeBeforeTheHash() {
        string archive = Zip("package.zip", Entries());
        var release = Manifest(archive);
        Updates.Verify(archive, release);
        // Now both size and hash are wrong and the message names the size; once the size is
        // restored only the hash is wrong and the message turns to the checksum, which shows the
        // order of the checks.
        release.size++;
        release.sha256 = Hash;
        Assert.Contains("incomplete", Assert.Throws<InvalidDataException>(() => Updates.Verify(archive, release)).Message);
        release.size--;
        Assert.Contains("checksum", Assert.Throws<InvalidDataException>(() => Updates.Verify(archive, release)).Message);
    }

    [Fact]
    public void ExtractRefusesAnyPackageButTheListedFilesOnce() {
        var entries = Entries().ToList();
        Updates.Extract(Zip("good.zip", entries), Path.Combine(Dir, "good"));
        Assert.Equal("new IxteTor/runtimes/win-x64/native/WebView2Loader.dll", File.ReadAllText(Path.Combine(Dir, "good/runtimes/win-x64/native/WebView2Loader.dll")));
        // Refused: the folder name in other letter case, an unlisted extra file, a listed file
        // repeated in other case, and a package lacking its first file, each extracted into a
        // fresh target folder.
        foreach (var bad in new[] {
            entries.Select(entry => entry.Replace("IxteTor/", "ixtetor/")),
            entries.Concat(new[] { "IxteTor/evil.dll" }),
            entries.Concat(new[] { "IxteTor/readme.TXT" }),
            entries.Skip(1),
        })
            Assert.Throws<InvalidDataException>(() => Updates.Extract(Zip(Guid.NewGuid() + ".zip", bad), Path.Combine(Dir, Guid.NewGuid().ToString())));
    }

    [Fact]
    public void SafeFileStaysInsideTheRootAndOffLinks() {
        string root = Folder("root");
        Assert.Equal(Path.Combine(root, "runtimes/win-x64/native/WebView2Loader.dll"), Updates.SafeFile(root, "runtimes/win-x64/native/WebView2Loader.dll"));
        Assert.Throws<InvalidDataException>(() => Updates.SafeFile(root, "../IxteTor.exe"));
        Assert.Throws<InvalidDataException>(() => Updates.SafeFile(root, "/etc/IxteTor.exe"));
        // Uses the ln command to make the runtimes path under root a symbolic link to another
        // folder, after which the same relative path throws IOException instead of resolving.
        using (var link = System.Diagnostics.Process.Start("ln", "-s \"" + Folder("elsewhere") + "\" \"" + Path.Combine(root, "runtimes") + "\"")!) link.WaitForExit();
        Assert.Throws<IOException>(() => Updates.SafeFile(root, "runtimes/win-x64/native/WebView2Loader.dll"));
    }

    [Fact]
    public void InstallRestoresTheOriginalsWhenItFailsPartWay() {
        string staging = Path.Combine(Dir, "staging");
        Updates.Extract(Zip("package.zip", Entries()), staging);
        string root = Folder("root", "IxteTor.exe", "SocialzUpdater.exe");
        string backup = Path.Combine(Dir, "backup");

        // The callback gets the count of files replaced so far; throwing at the fourth makes
        // Install fail after some files were already replaced.
        Assert.Throws<IOException>(() => Updates.Install(staging, root, backup, replaced => { if (replaced == 4) throw new IOException("disk full"); }));

        Assert.Equal("old IxteTor.exe", File.ReadAllText(Path.Combine(root, "IxteTor.exe")));
        Assert.Equal("old SocialzUpdater.exe", File.ReadAllText(Path.Combine(root, "SocialzUpdater.exe")));
        // Only the two files the folder started with remain, so files Install added are removed
        // again; the ordinal sort keeps the expected order fixed.
        Assert.Equal(new[] { "IxteTor.exe", "SocialzUpdater.exe" }, Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        Assert.Equal("old IxteTor.exe", File.ReadAllText(Path.Combine(backup, "IxteTor.exe")));
    }
}
