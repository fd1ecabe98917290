/*
 * Runs the built SocialzUpdater.exe as a separate process with an install folder, a process id and
 * a tick count, and checks its exit code and the files it leaves. Run kills the process and fails
 * the test if it is still running after 60 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace IxteTor.Tests;

/// <summary>SocialzUpdater.exe run as the app runs it, from a folder with package.zip and release.json.</summary>
public class UpdaterTests : PackageFolder {
    private static readonly string Updater = Path.Combine(Path.GetDirectoryName(typeof(UpdaterTests).Assembly.Location)!, "SocialzUpdater.exe");

    private static int Run(string exe, string arguments, string folder) {
        using var process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, WorkingDirectory = folder })!;
        if (!process.WaitForExit(60_000)) { process.Kill(); throw new TimeoutException(exe + " did not exit (a message box?)"); }
        return process.ExitCode;
    }

    [Fact]
    public void AppliesTheUpdateAndRestartsTheApp() {
        string work = Folder("work");
        File.Copy(Updater, Path.Combine(work, "SocialzUpdater.exe"));
        // The packaged IxteTor.exe is a copy of the updater, which ends at once when restarted.
        string archive = Zip("work/package.zip", Entries(), entry => entry == "IxteTor/IxteTor.exe" ? File.ReadAllBytes(Updater) : null);
        File.WriteAllText(Path.Combine(work, "release.json"), new JavaScriptSerializer().Serialize(Manifest(archive)));
        string install = Folder("install with spaces", "IxteTor.exe", "README.txt", "runtimes/win-x64/native/WebView2Loader.dll");
        int exited;
        // Starting the true command and waiting for it gives the updater the id of a process that
        // has already exited.
        using (var gone = Process.Start("true")!) { gone.WaitForExit(); exited = gone.Id; }

        // The install path is quoted because it contains spaces; the updater runs in work, next to
        // package.zip and release.json.
        Assert.Equal(0, Run(Path.Combine(work, "SocialzUpdater.exe"), "\"" + install + "\" " + exited + " " + DateTime.UtcNow.Ticks, work));

        Assert.Equal(File.ReadAllBytes(Updater), File.ReadAllBytes(Path.Combine(install, "IxteTor.exe")));
        foreach (string file in Updates.Files)
            if (file != "IxteTor.exe") Assert.Equal("new IxteTor/" + file, File.ReadAllText(Path.Combine(install, file)));
        string backup = Assert.Single(Directory.GetDirectories(Path.Combine(install, "Update backups")));
        // The three backed-up files are the three the install folder held before, so files new to
        // the install are not backed up.
        Assert.Equal(3, Directory.GetFiles(backup, "*", SearchOption.AllDirectories).Length);
        Assert.Equal("old runtimes/win-x64/native/WebView2Loader.dll", File.ReadAllText(Path.Combine(backup, "runtimes/win-x64/native/WebView2Loader.dll")));
    }

    /// <summary>
    /// No arguments, two arguments, and a process id that is not a number each give exit code 2.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("/tmp 1")]
    [InlineData("/tmp pid 1")]
    public void WrongArgumentsExitWithTwo(string arguments) {
        Assert.Equal(2, Run(Updater, arguments, Dir));
    }
}
