/*
 * Hosts the web app in a WebView2 window and allows one instance per Windows session. Main claims
 * a named mutex and runs the window. The window's Shown event initializes WebView2, installs the
 * navigation, message, permission and popup filters, loads the app page and then checks for an
 * update. The navigation and popup filters share the sign-in flag. The update check and the update
 * button share the fetched manifest; the button downloads the package, hands it to a separate
 * updater process and closes the window.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace IxteTor;

internal static class Program {
    private const string AppUrl = "https://socialz.selrovan.co.uk/";

    [STAThread]
    private static void Main() {
        // The Local\ prefix scopes the name to the current session. The using declaration keeps
        // the handle open until Main returns after Run, so the name stays claimed while the window
        // is open.
        using var mutex = new Mutex(true, @"Local\IxteTorDesktop", out bool created);
        // created is false when another process already holds this name.
        if (!created) {
            MessageBox.Show("Socialz is already open. Close the other window before opening or updating this copy.", "IxteTor");
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SocialzWindow());
    }

    private sealed class SocialzWindow : Form {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        private readonly WebView2 webView = new() { Dock = DockStyle.Fill };
        private readonly Button updatePending = new() { Text = "Update pending", AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.Black, BackColor = Color.FromArgb(188, 239, 84), Visible = false };
        private readonly FlowLayoutPanel updateBar = new() { Dock = DockStyle.Top, Height = 46, Padding = new Padding(8, 5, 8, 5), BackColor = Color.FromArgb(14, 15, 18), WrapContents = false, Visible = false };
        /// <summary>
        /// Set by CheckUpdatesAsync and read by UpdateNowAsync. It is null when the last check
        /// failed.
        /// </summary>
        private ReleaseManifest? available;
        /// <summary>
        /// Shared by the navigation and new-window filters. While true, the website sign-in hosts
        /// are loaded in-app instead of being sent to the browser.
        /// </summary>
        private bool websiteSignInInProgress;

        public SocialzWindow() {
            Text = "IxteTor";
            BackColor = Color.Black;
            ClientSize = new Size(1400, 900);
            MinimumSize = new Size(980, 700);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // The fill view is added before the top bar so the bar takes its strip first and the
            // view fills only the area that remains.
            Controls.Add(webView);
            updateBar.Controls.Add(updatePending);
            Controls.Add(updateBar);
            updatePending.Click += async (_, __) => await UpdateNowAsync();
            // Initialization starts on Shown, after the window is visible. StartAsync and
            // UpdateNowAsync catch their own failures, so these async lambdas do not throw.
            Shown += async (_, __) => await StartAsync();
        }

        private async Task CheckUpdatesAsync() {
            try {
                available = await Updates.CheckAsync();
                // Version compares each number in turn, so a manifest version of 1.3.10 counts as
                // newer than 1.3.2, although a string comparison would rank it lower.
                bool pending = new Version(available.version) > new Version(Updates.Version);
                updatePending.Visible = pending;
                updatePending.Enabled = pending;
                updateBar.Visible = pending;
            } catch {
                // Any network, parse or version failure hides the bar and clears the manifest, so
                // the button cannot act on stale data.
                available = null;
                updatePending.Visible = false;
                updateBar.Visible = false;
            }
        }

        private async Task UpdateNowAsync() {
            // Re-checked here because the button runs separately from the check that showed it.
            if (available == null || new Version(available.version) <= new Version(Updates.Version)) return;
            if (MessageBox.Show("Install Socialz " + available.version + " and restart the app?\n\nSave any unfinished draft and wait for any current post to finish first. Saved drafts, settings and sign-in data will be kept. Server schedules continue normally.", "Update Socialz", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // Disabled so a second click cannot start a parallel update.
            updatePending.Enabled = false;
            try {
                string root = Path.GetDirectoryName(Application.ExecutablePath)!;
                // Creating and deleting a uniquely named file proves the app folder is writable
                // before anything is downloaded. A failure lands in the catch, which adds the
                // read-only advice.
                string writeProbe = Path.Combine(root, ".socialz-write-check-" + Guid.NewGuid().ToString("N"));
                using (File.Create(writeProbe)) { }
                File.Delete(writeProbe);
                // Each attempt gets its own temp folder, so a leftover folder from an earlier run
                // cannot collide with this one.
                string work = Path.Combine(Path.GetTempPath(), "SocialzUpdates", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
                updatePending.Text = "Updating…";
                string archive = Path.Combine(work, "package.zip");
                await Updates.DownloadAsync(available, archive);
                // The manifest is saved beside the archive so the updater process can read it.
                File.WriteAllText(Path.Combine(work, "release.json"), new JavaScriptSerializer().Serialize(available));
                string updater = Path.Combine(work, "SocialzUpdater.exe");
                // The copy that runs lives outside root, because root's SocialzUpdater.exe is one
                // of the listed files that Install replaces. The false flag throws if the target
                // exists.
                File.Copy(Path.Combine(root, "SocialzUpdater.exe"), updater, false);
                using var own = System.Diagnostics.Process.GetCurrentProcess();
                // Passes the quoted app folder, this process id and its start time in UTC ticks.
                // The id and start time together tell this process apart from a later one that
                // reuses the id.
                var psi = new System.Diagnostics.ProcessStartInfo(updater, "\"" + root + "\" " + own.Id + " " + own.StartTime.ToUniversalTime().Ticks) { UseShellExecute = true, WorkingDirectory = work };
                System.Diagnostics.Process.Start(psi);
                // Closing the only form ends Application.Run, so Main returns and releases the
                // mutex.
                webView.Dispose();
                Close();
            } catch (Exception ex) {
                updatePending.Text = "Update pending";
                // The failed attempt's message is shown, and then the button is restored for a
                // retry.
                MessageBox.Show("Your current app is unchanged.\n\n" + ex.Message + "\n\nIf the app folder is read-only, close Socialz and move its entire folder (including the .WebView2 folder) to a writable location.", "Socialz updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                updatePending.Enabled = true;
            }
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            int useDarkMode = 1;
            int captionColor = 0;
            int textColor = 0x00FFFFFF;
            // Each call passes an attribute id with a four-byte int by reference, and size must
            // match that int. The return codes are ignored, so an unsupported attribute does not
            // stop startup.
            DwmSetWindowAttribute(Handle, 20, ref useDarkMode, sizeof(int));
            DwmSetWindowAttribute(Handle, 35, ref captionColor, sizeof(int));
            DwmSetWindowAttribute(Handle, 36, ref textColor, sizeof(int));
        }

        private async Task StartAsync() {
            try {
                // CoreWebView2 is null until this completes, so every setting and handler below
                // must come after it.
                await webView.EnsureCoreWebView2Async();
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = true;
                webView.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                // Pages on the app origin load in place, and the sign-in hosts load in place only
                // while the flag is set. about and blob pages stay in the view. Every other
                // navigation is cancelled, and https targets open in the default browser.
                webView.CoreWebView2.NavigationStarting += (_, args) => {
                    if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri? uri)) return;
                    if (IsAppOrigin(uri)) {
                        // Entering the login path starts sign-in. The callback path or the site
                        // root ends it.
                        if (uri.AbsolutePath == "/api/website/login") websiteSignInInProgress = true;
                        else if (uri.AbsolutePath == "/api/website/callback" || uri.AbsolutePath == "/") websiteSignInInProgress = false;
                        return;
                    }
                    if (websiteSignInInProgress && IsWebsiteSignInHost(uri)) return;
                    // For example, an http or mailto link is cancelled and then dropped, because
                    // only https is passed to the shell.
                    if (uri.Scheme != "about" && uri.Scheme != "blob") {
                        args.Cancel = true;
                        if (uri.Scheme == "https") System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                    }
                };
                // Registered before Navigate so the first document already gets the property. It
                // is defined only in the top frame on the app origin, and because it is
                // non-writable, the page cannot overwrite it.
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("if(window === window.top && location.origin === 'https://socialz.selrovan.co.uk') Object.defineProperty(window, 'socialzDesktopVersion', {value: 2});");
                webView.CoreWebView2.PermissionRequested += OnPermissionRequested;
                webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                // The launch ticks make the query differ on each start.
                webView.CoreWebView2.Navigate(AppUrl + "?desktop=" + Updates.Version + "&launch=" + DateTime.UtcNow.Ticks);
                await CheckUpdatesAsync();
            } catch (Exception ex) {
                MessageBox.Show("IxteTor needs Microsoft Edge WebView2, included with current Windows 10 and Windows 11.\n\n" + ex.Message, "IxteTor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        private static bool IsAppOrigin(Uri uri) {
            // Requires https on port 443, no user info and an exact host match ignoring case. For
            // example, a URL with a user name or with port 8443 is rejected.
            return uri is not null && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) && uri.Host.Equals("socialz.selrovan.co.uk", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsWebsiteSignInHost(Uri uri) {
            return uri is not null && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) && (uri.Host.Equals("www.selrovan.co.uk", StringComparison.OrdinalIgnoreCase) || uri.Host.Equals("selrovan.co.uk", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsAuthenticationHost(Uri uri) {
            return uri is not null && uri.Scheme == Uri.UriSchemeHttps && (uri.Host.Equals("instagram.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".instagram.com", StringComparison.OrdinalIgnoreCase) || uri.Host.Equals("facebook.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".facebook.com", StringComparison.OrdinalIgnoreCase));
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args) {
            // Messages from frames or pages outside the app origin are ignored.
            if (!Uri.TryCreate(args.Source, UriKind.Absolute, out Uri? source) || !IsAppOrigin(source)) return;
            try {
                string raw = args.TryGetWebMessageAsString();
                // Accepts only the desktop-start path with a query of exactly one non-empty ticket
                // and no fragment. "?ticket=" has length 8 and is rejected, "?ticket=abc" passes,
                // and "?ticket=a&x=1" is rejected.
                if (Uri.TryCreate(raw, UriKind.Absolute, out Uri? authentication) && IsAppOrigin(authentication) && authentication.AbsolutePath == "/api/instagram/desktop/start" && authentication.Query.StartsWith("?ticket=", StringComparison.Ordinal) && authentication.Query.Length > 8 && !authentication.Query.Contains("&") && string.IsNullOrEmpty(authentication.Fragment)) {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(authentication.AbsoluteUri) { UseShellExecute = true });
                }
            } catch {
                // Reached when TryGetWebMessageAsString throws on a non-string message, and also
                // when the browser cannot be started.
                MessageBox.Show("Could not open your default browser. Check your Windows default browser setting, then try again.", "IxteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs eventArgs) {
            // Camera and microphone requests from the app origin get Default, which leaves the
            // decision to WebView2's usual prompt. Every other kind and every other origin is
            // denied.
            if ((eventArgs.PermissionKind == CoreWebView2PermissionKind.Camera || eventArgs.PermissionKind == CoreWebView2PermissionKind.Microphone) && Uri.TryCreate(eventArgs.Uri, UriKind.Absolute, out Uri? source) && IsAppOrigin(source)) {
                eventArgs.State = CoreWebView2PermissionState.Default;
                return;
            }
            eventArgs.State = CoreWebView2PermissionState.Deny;
        }

        private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs eventArgs) {
            // An unparseable target is left unhandled, so WebView2 applies its default behaviour.
            if (!Uri.TryCreate(eventArgs.Uri, UriKind.Absolute, out Uri? uri)) return;
            eventArgs.Handled = true;
            // Allowed targets load in this view instead of a popup, and that navigation passes
            // through the NavigationStarting filter again. Other http or https targets go to the
            // browser, and other schemes are dropped.
            if (IsAppOrigin(uri) || (websiteSignInInProgress && IsWebsiteSignInHost(uri))) webView.CoreWebView2.Navigate(uri.AbsoluteUri);
            else if (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
