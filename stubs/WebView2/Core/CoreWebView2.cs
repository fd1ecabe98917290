// Stand-in for Microsoft Edge WebView2's core (a renderer that can't run here): no page is loaded.
// An address goes through NavigationStarting and, unless cancelled, becomes Source; the other
// requests raise their event and hand back what the handlers set.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }

public enum CoreWebView2PermissionState { Default, Allow, Deny }

public class CoreWebView2Settings {
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    public bool Handled { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    private readonly string message;
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
    public string Source { get; }
    public string TryGetWebMessageAsString() => message;
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
    internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind) { Uri = uri; PermissionKind = kind; }
    public string Uri { get; }
    public CoreWebView2PermissionKind PermissionKind { get; }
    public CoreWebView2PermissionState State { get; set; }
}

public class CoreWebView2 {
    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler SourceChanged;

    /// <summary>
    /// Ignores the script and returns a new GUID; WebView2 runs the script in each new document.
    /// </summary>
    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult(Guid.NewGuid().ToString());

    /// <summary>
    /// Raises NavigationStarting and sets Source at once, while WebView2 navigates asynchronously.
    /// </summary>
    public void Navigate(string uri) => Go(uri);

    /// <summary>Navigates as a typed address does; false when a handler cancelled it.</summary>
    public bool Go(string uri) {
        var args = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, args);
        if (args.Cancel) return false;
        Source = uri;
        SourceChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool RequestNewWindow(string uri) {
        var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
        NewWindowRequested?.Invoke(this, args);
        return args.Handled;
    }

    /// <summary>
    /// Acts as a message the page posts; WebView2's own post methods send host messages to the page
    /// instead.
    /// </summary>
    public void PostWebMessage(string message) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, message));

    public CoreWebView2PermissionState RequestPermission(CoreWebView2PermissionKind kind) {
        var args = new CoreWebView2PermissionRequestedEventArgs(Source, kind);
        PermissionRequested?.Invoke(this, args);
        return args.State;
    }
}
