using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using TeltaLix.Talleres.Core;

namespace TeltaLix.Talleres;

/// <summary>
/// The device pulse: reports this computer to the shop (<c>PUT /me/device</c>) when the shell opens,
/// and again when the window comes back after a long absence. The first report of the Montevideo
/// day says so. Failures are only logged.
/// </summary>
public static class DeviceSession
{
    static Window? window;
    static bool active;
    static DateTimeOffset? awaySince;
    static DateTimeOffset lastReport = DateTimeOffset.MinValue;

    public static void Start(Window w)
    {
        // Subscribes once per window, so calling Start again with the same window adds no second
        // handler.
        if (window != w)
        {
            window = w;
            w.Activated += OnActivated;
        }
        active = true;
        awaySince = null;
        _ = Report();
    }

    /// <summary>
    /// Stops activation reports until the next Start.
    /// </summary>
    public static void SignedOut() => active = false;

    static void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        if (!active) return;
        if (e.WindowActivationState == WindowActivationState.Deactivated)
        {
            // Keeps the earliest deactivation time when the window deactivates more than once.
            awaySince ??= DateTimeOffset.Now;
            return;
        }
        var since = awaySince;
        awaySince = null;
        if (DeviceStats.StartsSession(since, DateTimeOffset.Now)) _ = Report();
    }

    static async Task Report()
    {
        var now = DateTimeOffset.Now;
        // lastReport is set before the request, so a failing report is not retried within
        // SameStart.
        if (now - lastReport < DeviceStats.SameStart) return;   // the same start, told once
        lastReport = now;
        try
        {
            var prefs = AppState.Prefs;
            var day = DeviceStats.MontevideoDay(now);
            var first = prefs.DeviceDay != day;
            var report = new DeviceReport(
                DeviceStats.OsName(Environment.OSVersion.Version),
                DeviceStats.Model(new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation().SystemProductName),
                BuildConfig.Version,
                DeviceStats.Region(Windows.System.UserProfile.GlobalizationPreferences.HomeGeographicRegion),
                AppState.S.Language,
                MainWindow.Current.Theme == ElementTheme.Dark ? "dark" : "light",
                AppState.Prefs.Theme,
                first);
            // DeviceDay is saved only after a successful report, so a failed first report of the
            // day is sent again as first.
            if (await AppState.Data.ReportDevice(report) && first)
            {
                prefs.DeviceDay = day;
                prefs.Save();
            }
        }
        catch (Exception e) { Log.Write("device: " + e.Message); }
    }
}
