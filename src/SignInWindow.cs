using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Moodline;

/// <summary>
/// Sign in to YouTube with a Google account, on Google's own page, in the WebView2 environment the
/// app passes in, so the cookie it leaves behind is one playback can use (for example to apply a
/// Premium membership). The window closes once the sign-in cookies are present.
/// </summary>
public sealed class SignInWindow : Window
{
    public const string SignInUrl = "https://accounts.google.com/ServiceLogin?service=youtube&uilel=3&passive=true&continue=https%3A%2F%2Fwww.youtube.com%2Fsignin%3Faction_handle_signin%3Dtrue%26app%3Ddesktop%26next%3Dhttps%253A%252F%252Fwww.youtube.com%252F";

    private readonly CoreWebView2Environment _env;
    public bool SignedIn { get; private set; }

    private readonly WebView2 _web = new();
    // A simple address bar with a padlock, so you can see where the page really is.
    private readonly TextBlock _lock = new() { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _host = new() { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _rest = new() { Foreground = new SolidColorBrush(Color.FromRgb(0x70, 0x70, 0x78)), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

    public SignInWindow(CoreWebView2Environment env, Window owner)
    {
        _env = env;
        Owner = owner;
        Title = "Sign in to YouTube · Google";
        Width = 560; Height = 760; MinWidth = 420; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false; // it belongs to the app's window, not to the taskbar
        Background = Brushes.White;

        var address = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF3, 0xF4)),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(12, 10, 12, 6),
            ToolTip = "The page's real address. Google's sign-in pages are on accounts.google.com.",
            Child = new StackPanel { Orientation = Orientation.Horizontal,
                Children = { _lock, _host, _rest },
            },
        };
        var hint = new TextBlock
        {
            Text = "You are signing in on Google's own page. Moodline never sees or stores your password. Signing in is optional: it lets YouTube play your songs with your Premium (no ads).",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(0x3C, 0x40, 0x43)),
            Margin = new Thickness(16, 0, 16, 10), FontSize = 12.5,
        };
        var bar = new StackPanel { Children = { address, hint } };
        DockPanel.SetDock(bar, Dock.Top);
        var body = new DockPanel();
        body.Children.Add(bar);
        body.Children.Add(_web);
        Content = body;

        // The browser control only starts once the window has loaded, because it needs a window
        // handle.
        Loaded += async (_, _) => await Start();
    }

    private async Task Start()
    {
        // Using the passed-in environment shares its profile, so the cookies set here are the ones
        // playback sees.
        await _web.EnsureCoreWebView2Async(_env);
        var web = _web.CoreWebView2;
        web.Settings.AreDefaultContextMenusEnabled = false;

        // The bar shows where the page really is, like a browser, with the host in bold.
        web.SourceChanged += (_, _) => ShowAddress(web.Source);

        // A window.open from Google's page would otherwise spawn a stray native window; keep the
        // flow in this one.
        web.NewWindowRequested += (_, e) => { e.Handled = true; web.Navigate(e.Uri); };

        // Only close once we are back on YouTube and the cookies are really there;
        // never close merely because the URL changed, since Google passes through its own pages.
        web.NavigationCompleted += async (_, _) =>
        {
            // EndsWith also matches hosts like m.youtube.com; the cookie check that follows
            // decides whether to close.
            bool onYouTube = Uri.TryCreate(web.Source, UriKind.Absolute, out var u) && u.Host.EndsWith("youtube.com");
            if (onYouTube && await IsSignedIn(web)) { SignedIn = true; Close(); }
        };

        // Shown before navigating so the bar is never blank while the first page loads.
        ShowAddress(SignInUrl);
        web.Navigate(SignInUrl);
    }

    private void ShowAddress(string? url)
    {
        // An address that does not parse is shown raw, with no padlock, so nothing suggests it is
        // secure.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) { _host.Text = url ?? ""; _rest.Text = ""; _lock.Text = ""; return; }
        _lock.Text = u.Scheme == Uri.UriSchemeHttps ? "🔒" : "⚠";
        _lock.ToolTip = u.Scheme == Uri.UriSchemeHttps ? "Secure connection (https)" : "Not a secure connection";
        _host.Text = u.Host;
        // The query is cut off, and a bare "/" shows nothing, so only the host and any real path
        // are shown.
        _rest.Text = Regex.Replace(u.PathAndQuery, @"\?.*$", "") is { Length: > 1 } path ? path : "";
    }

    public static async Task<bool> IsSignedIn(CoreWebView2 web)
    {
        var cookies = await web.CookieManager.GetCookiesAsync("https://www.youtube.com");
        return cookies.Any(c => c.Name is "LOGIN_INFO" or "SID" or "__Secure-1PSID" or "__Secure-3PSID");
    }
}
