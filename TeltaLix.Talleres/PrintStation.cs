using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using TeltaLix.Talleres.Core;
using WinRT.Interop;

namespace TeltaLix.Talleres;

/// <summary>
/// Prints the workshop's queued intake tickets on this computer: it claims each waiting job and
/// prints the ticket page itself, so paper and screen show the same thing.
/// </summary>
public static class PrintStation
{
    static DispatcherQueueTimer timer;
    static bool busy;

    // Persisted in the data folder so this computer keeps one print station id across restarts.
    static string deviceId;
    static string DeviceId
    {
        get
        {
            if (deviceId is not null) return deviceId;
            var file = Path.Combine(AppState.DataFolder, "print-station-id");
            try
            {
                if (File.Exists(file))
                {
                    var saved = File.ReadAllText(file).Trim();
                    // A saved id under 8 characters is discarded and replaced.
                    if (saved.Length >= 8) return deviceId = saved;
                }
                Directory.CreateDirectory(AppState.DataFolder);
                deviceId = Guid.NewGuid().ToString("N");
                File.WriteAllText(file, deviceId);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A read-only or locked profile: the session keeps one id rather than one per poll.
                deviceId ??= Guid.NewGuid().ToString("N");
            }
            return deviceId;
        }
    }

    /// <summary>Whether this computer is printing the shop's tickets.</summary>
    public static bool Running => timer is not null;

    public static void Start(Window window)
    {
        // Demo mode never prints, and a second Start leaves the running timer alone.
        if (AppState.Demo || timer is not null) return;
        timer = window.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(20);
        timer.Tick += (_, _) => _ = Tick(window);
        timer.Start();
        // The first poll runs at once instead of after the first 20 seconds.
        _ = Tick(window);
    }

    public static void Stop()
    {
        timer?.Stop();
        timer = null;
        // Cleared so the next Start reports the station alive right away.
        lastTouch = DateTimeOffset.MinValue;
    }

    static DateTimeOffset lastTouch = DateTimeOffset.MinValue;

    static async Task Tick(Window window)
    {
        // busy keeps ticks from overlapping when a print takes longer than the 20-second interval.
        if (busy || AppState.Current is null) return;
        busy = true;
        try
        {
            var shopId = AppState.Shop.Id;
            // Without a shop id there is nothing to register or claim prints for.
            if (string.IsNullOrEmpty(shopId)) return;
            // Reports the station as alive at most about once a minute.
            if (DateTimeOffset.Now - lastTouch > TimeSpan.FromSeconds(55))
            {
                await AppState.Data.TouchPrintStation(shopId, DeviceId, Environment.MachineName);
                // Set only after the touch succeeds, so a failed touch is retried on the next
                // tick.
                lastTouch = DateTimeOffset.Now;
            }
            foreach (var job in await AppState.Data.WaitingPrintJobs(shopId))
            {
                // A claim fails when another station already took the job; that job is skipped.
                if (!await AppState.Data.ClaimPrintJob(job.Id, DeviceId)) continue;
                // Jobs are printed one after another within a tick.
                await Print(window, "/taller/agenda/ingreso?id=" + Uri.EscapeDataString(job.AppointmentId));
            }
        }
        catch (Exception e) { Log.Write("print station: " + e.Message); }
        finally { busy = false; }
    }

    // A hidden WebView2 loads the ticket page and prints it.
    static async Task Print(Window window, string path)
    {
        var web = await AppState.Auth.WebSession();
        if (web is null) return;
        var hwnd = WindowNative.GetWindowHandle(window);
        // WebView2 keeps its user data under the app's data folder.
        var env = await CoreWebView2Environment.CreateWithOptionsAsync(null,
            Path.Combine(AppState.DataFolder, "WebView2"), null);
        // Rendered at A4 proportion.
        var viewer = await env.CreateCoreWebView2ControllerAsync(CoreWebView2ControllerWindowReference.CreateFromWindowHandle((ulong)hwnd));
        // The controller is closed even when the page fails to load or printing throws.
        try
        {
            viewer.IsVisible = false;
            viewer.Bounds = new Windows.Foundation.Rect(0, 0, 1040, 1400);
            var loaded = new TaskCompletionSource<bool>();
            // TrySetResult because NavigationCompleted can fire more than once.
            viewer.CoreWebView2.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            var url = AppState.Web(path);
            // The session and shop are passed in the fragment, which browsers don't send to the
            // server with the request.
            viewer.CoreWebView2.Navigate($"{url}#ws-embed={web}&shop={Uri.EscapeDataString(AppState.Shop.Id ?? "")}");
            if (!await loaded.Task) { Log.Write("print station: page didn't load"); return; }
            // Fonts and images land after the page itself; give them time before printing.
            await Task.Delay(TimeSpan.FromSeconds(4));
            var settings = env.CreatePrintSettings();
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            var status = await viewer.CoreWebView2.PrintAsync(settings);
            Log.Write($"print station: {status}");
        }
        finally { viewer.Close(); }
    }
}
