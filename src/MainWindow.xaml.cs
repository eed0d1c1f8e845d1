/*
 * Keeps a login token on screen that a DispatcherTimer refreshes through Tick twice a second. Each
 * refresh builds id:code for the current 30-second window from local UTC plus an offset that Sync
 * measures with a HEAD request. The id and secret come from a key=value file under the roaming
 * app-data folder, and the credentials dialog opens at load when either is empty. Tick counts down
 * to a resync and version check every 600 seconds. CheckToolVersion reveals an update bar when the
 * server reports a newer version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CyriNia;

/// <summary>
/// Main window: one-time login token (30-second TOTP, HMAC-SHA256 over the
/// time step and a fixed domain string, shown as id:6-digit code; clock offset
/// taken from the server's Date header), user banner, settings, update notice.
/// </summary>
public partial class MainWindow : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    /// <summary>
    /// Server seconds minus local seconds, added in NowUnix; a failed sync leaves the last measured
    /// value in place.
    /// </summary>
    private double _offset;
    private bool _synced;
    /// <summary>
    /// 1200 ticks × 0.5 s = 600 s until the next resync.
    /// </summary>
    private int _resyncTicks = 120 * 10;
    /// <summary>
    /// Ticks left for the copied notice: 5 ticks is about 2.5 s.
    /// </summary>
    private int _copyTicks;
    private string? _updateUrl;

    private string _id = "";
    private string _secret = "";

    private const string HealthUrl = "https://portal.example/health";
    private const string LoginUrl = "https://portal.example/login";
    private const string VersionUrl = "https://portal.example/api/tool/version";
    private const string UA = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) CyriNia";

    private static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public MainWindow()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => Tick();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        LoadCfg();
        if (_id.Length == 0 || _secret.Length == 0)
        {
            // ShowDialog blocks before EditCredentials reaches its first await, so the dialog is
            // closed before the timer starts.
            EditCredentials();
        }
        _timer.Start();
        await Sync();
        // Shows the token at once instead of waiting up to 500 ms for the first timer tick.
        Tick();
        // Not awaited; CheckToolVersion swallows its own errors.
        _ = CheckToolVersion();
    }

    // ---------------------------------------------------------------------
    // Config (%AppData%\teldaria-it\login.cfg: id=<login id>, secret=<base32>).
    // ---------------------------------------------------------------------
    private static string CfgPath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "teldaria-it");
        // Creating the folder here lets SaveCfg write without checking for it.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "login.cfg");
    }

    private void LoadCfg()
    {
        try
        {
            if (!File.Exists(CfgPath())) return;
            foreach (var line in File.ReadAllLines(CfgPath()))
            {
                // Only the first '=' splits, so later '=' stay in the value. Lines without '=' and
                // unknown keys are skipped, and a repeated key keeps its last value.
                var idx = line.IndexOf('=');
                if (idx < 0) continue;
                var k = line[..idx].Trim();
                var v = line[(idx + 1)..].Trim();
                if (k == "id") _id = v;
                else if (k == "secret") _secret = v.Replace(" ", "");
            }
        }
        catch { /* ignore */ }
    }

    private void SaveCfg()
    {
        try
        {
            // Rewrites the whole file in the id=/secret= form that LoadCfg reads, dropping any
            // other lines.
            File.WriteAllText(CfgPath(), $"id={_id}\r\nsecret={_secret}\r\n");
        }
        catch { /* ignore */ }
    }

    private void EditCreds_Click(object sender, RoutedEventArgs e) => EditCredentials();

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenLogin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(LoginUrl) { UseShellExecute = true });
        }
        catch { /* ignore */ }
    }

    private async void EditCredentials()
    {
        var dlg = new CredentialsWindow(_id, _secret) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            _id = dlg.LoginId;
            _secret = dlg.Secret;
            SaveCfg();
            // Resyncs and refreshes right away so the new user's token appears without waiting for
            // the timer.
            await Sync();
            Tick();
        }
    }

    // ---------------------------------------------------------------------
    // Time sync + copy
    // ---------------------------------------------------------------------
    private async Task Sync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            using var req = new HttpRequestMessage(HttpMethod.Head, HealthUrl);
            req.Headers.TryAddWithoutValidation("User-Agent", UA);
            using var res = await http.SendAsync(req);
            if (res.Headers.Date is { } d)
            {
                // E.g. a header time of 1000 s against a local 997.4 s gives _offset = 2.6, so
                // NowUnix runs 2.6 s ahead of the local clock.
                var server = (d.UtcDateTime - Epoch).TotalSeconds;
                _offset = server - (DateTime.UtcNow - Epoch).TotalSeconds;
                _synced = true;
            }
            else
            {
                // The old _offset stays, but the info line now reports local time.
                _synced = false;
            }
        }
        catch
        {
            _synced = false;
        }
        // Every attempt, failed or not, restarts the 600 s countdown.
        _resyncTicks = 120 * 10;
    }

    private double NowUnix() => (DateTime.UtcNow - Epoch).TotalSeconds + _offset;

    private void Tick()
    {
        // The counter is decremented first, so the resync fires on the tick that brings it to
        // zero.
        if (--_resyncTicks <= 0)
        {
            _resyncTicks = 120 * 10;
            _ = Sync();
            _ = CheckToolVersion();
        }

        if (_id.Length == 0 || _secret.Length == 0)
        {
            UserText.Text = "No user configured";
            TokenText.Text = "—";
            InfoText.Text = "Account ▸ Update user info…";
            Countdown.Value = 0;
            CopyBtn.IsEnabled = false;
            return;
        }

        var unix = (long)NowUnix();
        // E.g. unix = 1000 gives 1000 % 30 = 10, so 20 s remain; an exact multiple of 30 shows 30,
        // never 0.
        var remaining = 30 - (int)(unix % 30);
        var token = $"{_id}:{Totp.Code(_secret, unix)}";

        UserText.Text = _id;
        TokenText.Text = token;
        Countdown.Value = remaining;
        CopyBtn.IsEnabled = true;

        // The copied notice replaces the time-source line until the 5 ticks run out.
        if (_copyTicks > 0)
        {
            _copyTicks--;
            InfoText.Text = "Copied to clipboard ✓";
        }
        else
        {
            InfoText.Text = (_synced ? "server time" : "local time (sync failed)") + $" · valid {remaining}s";
        }
    }

    private string? TokenValue()
    {
        if (_id.Length == 0 || _secret.Length == 0) return null;
        // Computed from the current time rather than read from TokenText, so a copy made between
        // ticks still uses the current window.
        return $"{_id}:{Totp.Code(_secret, (long)NowUnix())}";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var t = TokenValue();
        if (t == null) return;
        try
        {
            // When another process holds the clipboard this throws, and the catch skips the
            // notice.
            Clipboard.SetText(t);
            _copyTicks = 5;
            // Shows the notice at once; this call also uses up one of the five ticks.
            Tick();
        }
        catch { /* ignore */ }
    }

    // ---------------------------------------------------------------------
    // Update check
    // ---------------------------------------------------------------------
    private async Task CheckToolVersion()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UA);
            var json = await http.GetStringAsync(VersionUrl);
            var latest = Field(json, "version");
            // An assembly without a version counts as 0.0.0.0.
            var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            if (latest == null || !Version.TryParse(latest, out var remote)) return;
            // Unset version parts are -1, so 1.2 would rank below 1.2.0; Norm turns them into 0
            // and makes the two equal.
            if (Norm(remote) > Norm(current))
            {
                var url = Field(json, "url") ?? "/download/login-tool";
                // A relative url is joined to the portal host; one starting with "http" is used as
                // it is.
                _updateUrl = url.StartsWith("http") ? url : "https://portal.example" + url;
                UpdateText.Text = $"Update available: v{latest}  ·  you have v{current.Major}.{current.Minor}.{current.Build}";
                UpdateBar.Visibility = Visibility.Visible;
            }
            else
            {
                // A later check that finds the tool current hides the bar again.
                UpdateBar.Visibility = Visibility.Collapsed;
            }
        }
        catch { /* ignore */ }
    }

    private static Version Norm(Version v) =>
        new(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!string.IsNullOrEmpty(_updateUrl))
            {
                Process.Start(new ProcessStartInfo(_updateUrl) { UseShellExecute = true });
            }
        }
        catch { /* ignore */ }
    }

    private static string? Field(string json, string key)
    {
        // Takes the first string value written as "key": "value", with any whitespace around the
        // colon. E.g. {"version": "1.4.0"} gives "1.4.0"; a number value or a value containing an
        // escaped quote gives null.
        var m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }
}
