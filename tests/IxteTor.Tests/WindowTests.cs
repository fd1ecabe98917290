/*
 * Drives the app's window, the nested SocialzWindow of IxteTor.Program created by reflection,
 * through the test WebView2 control: a test types into the control's line, clicks Go and reads
 * back the page label's two lines, the current Source and the last answer. Every Forms step runs
 * through OnUiThread on one STA thread, and ClosingBoxes closes each message box shown meanwhile
 * and records it in boxes, so tests assert on dialogs without blocking.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace IxteTor.Tests;

/// <summary>
/// Program's window, driven through the WebView2 stand-in's line; the update tests need the update
/// service's stand-in (stubs/with-stubs).
/// </summary>
public class WindowTests {
    private const string App = "https://socialz.selrovan.co.uk";
    private static readonly Type Program = typeof(Updates).Assembly.GetType("IxteTor.Program")!;

    /// <summary>
    /// Windows Forms work runs on one thread, as in the program: under Mono the synchronization context
    /// hands every continuation to the first thread that used it.
    /// </summary>
    private static readonly BlockingCollection<Action> Ui = new();

    /// <summary>
    /// Starts the single UI thread, which installs the Forms synchronization context and runs
    /// queued actions one at a time; as a background thread it does not keep the test run alive.
    /// </summary>
    static WindowTests() {
        var thread = new Thread(() => {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in Ui.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Blocks the caller until the action has run on the UI thread, then rethrows its exception
    /// with the original stack trace so assertion failures reach xunit.
    /// </summary>
    private static void OnUiThread(Action action) {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Ui.Add(() => {
            try { action(); } catch (Exception ex) { failure = ex; }
            done.Set();
        });
        done.Wait();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Captions and texts of the message boxes closed while an action ran.</summary>
    private readonly List<string> boxes = new();

    /// <summary>
    /// Polls the condition every 10 ms while processing window messages, and throws
    /// TimeoutException after 30 seconds.
    /// </summary>
    private static void Pump(Func<bool> until) {
        for (var end = DateTime.UtcNow.AddSeconds(30); !until(); Thread.Sleep(10)) {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            Application.DoEvents();
        }
    }

    /// <summary>Runs the action while a timer closes each message box it shows.</summary>
    private void ClosingBoxes(Action action) {
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, __) => {
            // Finds message boxes by their form class name and reads the private msgbox_text field
            // by reflection, recording caption, colon and text.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "MessageBoxForm").ToList()) {
                boxes.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box));
                box.Close();
            }
        };
        // A Forms timer ticks only while messages are processed, which the modal loop of a shown
        // message box does, so boxes are closed from inside the action.
        timer.Start();
        action();
    }

    /// <summary>Shows Program's window, waits for its page and hands it to the test.</summary>
    private void WithWindow(Action<Form, WebView2, Func<string, string[]>> test) => OnUiThread(() => {
        using var window = (Form)Activator.CreateInstance(Program.GetNestedType("SocialzWindow", BindingFlags.NonPublic)!)!;
        window.Show();
        var webView = window.Controls.OfType<WebView2>().Single();
        // The control's second child is the bar holding the line and Go, added after the page
        // label.
        var line = webView.Controls[1].Controls.OfType<TextBox>().Single();
        var go = webView.Controls[1].Controls.OfType<Button>().Single();
        var page = webView.Controls.OfType<Label>().Single();
        Pump(() => page.Text.StartsWith(App));
        test(window, webView, text => {
            line.Text = text;
            ClosingBoxes(go.PerformClick);
            return page.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        });
        window.Close();
    });

    [Fact]
    public void SecondLaunchSaysTheAppIsAlreadyOpen() {
        // Holding the app's named mutex makes Main behave as a second launch: it shows its box and
        // opens no window.
        using var mutex = new Mutex(true, @"Local\IxteTorDesktop", out bool created);
        Assert.True(created);
        OnUiThread(() => {
            ClosingBoxes(() => Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null));
            Assert.Empty(Application.OpenForms);
        });
        Assert.StartsWith("IxteTor: Socialz is already open.", Assert.Single(boxes));
    }

    [Fact]
    public void WindowOpensTheAppWithItsVersion() => WithWindow((window, webView, type) => {
        // The start address carries the app version 1.3.2 and an 18-digit launch number.
        Assert.Matches(@"\A" + App + @"/\?desktop=1\.3\.2&launch=\d{18}\z", webView.CoreWebView2.Source);
        Assert.False(webView.CoreWebView2.Settings.AreDevToolsEnabled);
        Assert.False(webView.CoreWebView2.Settings.AreHostObjectsAllowed);
    });

    [Fact]
    public void NavigationStaysOnTheAppAndSignInOnly() => WithWindow((window, webView, type) => {
        // An address handed to the system browser is neither navigated nor cancelled: starting the
        // browser fails here, and that Win32Exception becomes the answer while Source stays
        // unchanged.
        void HandedToBrowser(string url) {
            string before = webView.CoreWebView2.Source;
            Assert.Equal(new[] { before, "Win32Exception: Cannot find the specified file" }, type(url));
        }
        Assert.Equal(new[] { App + "/feed", "Navigated" }, type(App + "/feed"));
        HandedToBrowser("https://socialz.selrovan.co.uk:8443/feed");
        HandedToBrowser("https://user@socialz.selrovan.co.uk/feed");
        // The app host over plain http is cancelled rather than handed to the browser.
        Assert.Equal(new[] { App + "/feed", "Cancelled" }, type("http://socialz.selrovan.co.uk/feed"));
        // The sign-in pages load in the window only after the app's login address: both the www
        // and bare host pass, other hosts still go to the browser, and the callback address or any
        // other app page ends the allowance.
        HandedToBrowser("https://www.selrovan.co.uk/signin");
        type(App + "/api/website/login");
        Assert.Equal("Navigated", type("https://www.selrovan.co.uk/signin")[1]);
        Assert.Equal("Navigated", type("https://selrovan.co.uk/signin")[1]);
        HandedToBrowser("https://evil.example/signin");
        Assert.Equal("Navigated", type(App + "/api/website/callback")[1]);
        HandedToBrowser("https://www.selrovan.co.uk/signin");
        type(App + "/api/website/login");
        type(App + "/");
        HandedToBrowser("https://selrovan.co.uk/signin");
        // Other schemes are cancelled outright; about:blank is allowed.
        Assert.Equal(new[] { App + "/", "Cancelled" }, type("ftp://socialz.selrovan.co.uk/file"));
        Assert.Equal("Cancelled", type("mailto:someone@example.com")[1]);
        Assert.Equal(new[] { "about:blank", "Navigated" }, type("about:blank"));
        Assert.Empty(boxes);
    });

    [Fact]
    public void NewWindowsOpenTheAppInTheWindowOnly() => WithWindow((window, webView, type) => {
        // An app address asked for a new window is handled by navigating this window to it;
        // another https address goes to the browser, and an ftp address is handled without leaving
        // the page.
        Assert.Equal(new[] { App + "/post/1", "Handled: True" }, type("open " + App + "/post/1"));
        Assert.Equal(new[] { App + "/post/1", "Win32Exception: Cannot find the specified file" }, type("open https://example.com/"));
        Assert.Equal(new[] { App + "/post/1", "Handled: True" }, type("open ftp://example.com/"));
    });

    [Fact]
    public void OnlyTheExactTicketUrlFromTheAppGoesToTheBrowser() => WithWindow((window, webView, type) => {
        const string start = App + "/api/instagram/desktop/start";
        // Messages that are not exactly the start address with one non-empty ticket are ignored
        // without any message box.
        foreach (string message in new[] { App + "/api/instagram/desktop/other?ticket=abc", start + "?ticket=abc&next=x", start + "?ticket=abc#x", start + "?ticket=", "not a url" })
            type("post " + message);
        Assert.Empty(boxes);
        type("post " + start + "?ticket=abc");
        // The exact ticket address is sent to the browser, whose failure here shows as one box;
        // off the app the same message is then ignored.
        Assert.StartsWith("IxteTor: Could not open your default browser.", Assert.Single(boxes));
        type("about:blank");
        type("post " + start + "?ticket=abc");
        Assert.Single(boxes);
    });

    [Fact]
    public void OnlyCameraAndMicrophoneOnTheAppGetThePrompt() => WithWindow((window, webView, type) => {
        // Camera and microphone on the app stay Default, leaving the choice to the prompt; other
        // kinds, and any request off the app, are denied.
        Assert.Equal("State: Default", type("ask camera")[1]);
        Assert.Equal("State: Default", type("ask microphone")[1]);
        Assert.Equal("State: Deny", type("ask geolocation")[1]);
        type("about:blank");
        Assert.Equal("State: Deny", type("ask camera")[1]);
    });

    private static Button UpdatePending(Form window) {
        // The pending-update button is the single button in the window's flow panel; this waits
        // until it is shown.
        var button = window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single();
        Pump(() => button.Visible);
        return button;
    }

    [Fact]
    public async Task UpdatePendingShowsWhenTheServiceHasANewerVersion() {
        // The service offers 1.3.3, newer than the window's 1.3.2.
        Assert.Equal("1.3.3", (await Updates.CheckAsync()).version);
        WithWindow((window, webView, type) => Assert.True(UpdatePending(window).Enabled));
    }

    [Fact]
    public async Task UpdateDownloadsAVerifiedPackageOnlyWhenConfirmed() {
        var release = await Updates.CheckAsync();
        string archive = Path.GetTempFileName();
        try {
            // DownloadAsync must succeed on the offered package; the downloaded file is removed
            // either way.
            await Updates.DownloadAsync(release, archive);
        } finally {
            File.Delete(archive);
        }
        WithWindow((window, webView, type) => {
            var button = UpdatePending(window);
            ClosingBoxes(button.PerformClick);
            // Closed by the timer without a confirmation, the prompt leaves the window open and
            // the update still pending.
            Assert.StartsWith("Update Socialz: Install Socialz 1.3.3 and restart the app?", Assert.Single(boxes));
            Assert.True(button.Enabled && window.Visible);
            Assert.Equal("Update pending", button.Text);
        });
    }
}
