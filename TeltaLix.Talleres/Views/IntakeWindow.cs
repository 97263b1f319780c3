using TeltaLix.Talleres.Controls;
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

namespace TeltaLix.Talleres.Views;

/// <summary>
/// The intake form on a window of its own. The desktop asks the web for a short-lived ticket and
/// draws the web's page with it. Without a ticket, or if the page cannot be drawn, the page opens
/// in the browser instead. The task completes when the window is closed.
/// </summary>
public static class IntakeWindow
{
    /// <summary>
    /// The id is escaped because it goes into the query string.
    /// </summary>
    public static Task Show(Appointment a)
        => ShowPage($"/taller/agenda/ingreso?id={Uri.EscapeDataString(a.Id)}",
            AppState.T("intake.title"), 1040, 900);

    public static async Task ShowPage(string path, string title, int width = 1040, int height = 900)
    {
        var url = AppState.Web(path);
        string? ticket = null;
        try { ticket = await AppState.Auth.WebSession(); }
        catch (Exception e) { Log.Write("intake window: " + e.Message); }
        // Without a ticket the page opens in the browser and the task completes at once, without
        // waiting for any window to close.
        if (ticket is null) { AppState.Open(url); return; }

        var done = new TaskCompletionSource();
        var window = new Window { Title = title };
        var view = new WebView2();
        window.Content = view;
        // TrySetResult is used because closing can come from the user or from the fallback below,
        // and the task completes only once.
        window.Closed += (_, _) => done.TrySetResult();
        // There is no platform default, so without this every window is the same size
        // whichever form it draws.
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
        window.Activate();

        try
        {
            // Every intake window uses this same data folder under the app's data.
            var env = await CoreWebView2Environment.CreateWithOptionsAsync(null, Path.Combine(AppState.DataFolder, "WebView2"), null);
            await view.EnsureCoreWebView2Async(env);
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Links that ask for a new window open in the browser instead.
            view.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; AppState.Open(e.Uri); };
            // The ticket and shop go in the fragment after '#', which a browser does not send to
            // the server in the request. If the url already has a fragment, they are appended with
            // '&'.
            view.Source = new Uri($"{url}{(url.Contains('#') ? "&" : "#")}ws-embed={ticket}&shop={Uri.EscapeDataString(AppState.Shop.Id ?? "")}");
        }
        catch (Exception e)
        {
            // Fall back to the browser.
            Log.Write("intake window: " + e.Message);
            // Close raises Closed, which completes done. Without this call the wait below would
            // never end.
            window.Close();
            AppState.Open(url);
        }

        await done.Task;
    }
}
