// Stand-in for the Microsoft Edge WebView2 control (a renderer that can't run here). Its page is a
// line with a Go button and a label with the address and the last answer. The line takes a URL
// (navigate), "open URL" (new window), "post TEXT" (web message from the address) or "ask KIND"
// (permission for the address).
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control {
    private readonly TextBox line = new() { Dock = DockStyle.Fill };
    private readonly Button go = new() { Text = "Go", Dock = DockStyle.Right, ForeColor = System.Drawing.Color.Black, BackColor = System.Drawing.SystemColors.Control };
    private readonly Label page = new() { Dock = DockStyle.Fill, ForeColor = System.Drawing.Color.White, UseMnemonic = false };
    private string answer = "";

    public WebView2() {
        var bar = new Panel { Dock = DockStyle.Top, Height = go.Height };
        bar.Controls.Add(line);
        bar.Controls.Add(go);
        Controls.Add(page);
        Controls.Add(bar);
        go.Click += (_, __) => Run(line.Text.Trim());
    }

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async() {
        if (CoreWebView2 == null) {
            CoreWebView2 = new CoreWebView2();
            CoreWebView2.SourceChanged += (_, __) => Show();
        }
        return Task.FromResult(0);
    }

    private void Run(string text) {
        if (CoreWebView2 == null) return;
        string argument = text.Substring(text.IndexOf(' ') + 1);
        try {
            if (text.StartsWith("open ")) answer = "Handled: " + CoreWebView2.RequestNewWindow(argument);
            else if (text.StartsWith("post ")) { CoreWebView2.PostWebMessage(argument); answer = "Posted"; }
            else if (text.StartsWith("ask ")) answer = "State: " + CoreWebView2.RequestPermission((CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), argument, true));
            else answer = CoreWebView2.Go(text) ? "Navigated" : "Cancelled";
        } catch (Exception ex) {
            answer = ex.GetType().Name + ": " + ex.Message;
        }
        Show();
    }

    private new void Show() => page.Text = CoreWebView2.Source + Environment.NewLine + answer;
}
