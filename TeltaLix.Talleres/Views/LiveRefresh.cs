using System.Text.Json;
using TeltaLix.Talleres.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

namespace TeltaLix.Talleres.Views;

/// <summary>
/// Keeps a loaded page current: while it is in the window, the shop's change mark is asked for at an
/// interval and the page reloads when it moves. One check at a time; it stops when the page unloads.
/// </summary>
public static class LiveRefresh
{
    static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);

    public static void Attach(Page page, Func<Task> reload)
    {
        DispatcherQueueTimer? timer = null;
        string? mark = null;
        var checking = false;

        page.Loaded += (_, _) =>
        {
            // The mark is reset on every load, so the first check only records it and a page shown
            // again does not reload at once.
            mark = null;
            timer = page.DispatcherQueue.CreateTimer();
            timer.Interval = Interval;
            timer.Tick += (_, _) => _ = Check();
            timer.Start();
            _ = Check();   // the mark the page was loaded at
        };
        // Clearing the timer also keeps a check already in flight from reloading a page that has
        // unloaded.
        page.Unloaded += (_, _) => { timer?.Stop(); timer = null; };

        async Task Check()
        {
            // Ticks that arrive during a slow request are dropped, not queued.
            if (checking || AppState.Current is null) return;
            checking = true;
            try
            {
                var now = await AppState.Data.ShopRevision(AppState.Shop.Id);
                // A first reading, with mark still null, never counts as a move.
                var moved = mark is not null && now != mark;
                mark = now;
                if (moved && timer is not null) await reload();
            }
            catch (Exception e) { Log.Write("live refresh: " + e.Message); }
            finally { checking = false; }
        }
    }

    /// <summary>
    /// Whether what a page shows is what it showed last time: the parts become one comparison key
    /// (their JSON), which is kept in <paramref name="sig"/> for the next call.
    /// </summary>
    public static bool Same(ref string? sig, params object?[] parts)
    {
        // The order of parts matters, because the same values in another order give another key.
        // On the first call sig is null, so the answer is false.
        var next = JsonSerializer.Serialize(parts, Json.Options);
        var same = next == sig;
        sig = next;
        return same;
    }
}
