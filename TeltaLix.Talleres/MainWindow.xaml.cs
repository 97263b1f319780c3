using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using TeltaLix.Talleres.Core;
using TeltaLix.Talleres.Views;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace TeltaLix.Talleres;

/// <summary>
/// Workshop shell. The pages live in the root frame; the chrome around it stays native, with its own
/// title bar, update bar and loading indicator.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>The most recently created window.</summary>
    public static MainWindow Current { get; private set; } = null!;

    readonly LaunchOptions options;

    public MainWindow(LaunchOptions options)
    {
        InitializeComponent();
        // Every new window replaces this.
        Current = this;
        this.options = options;
        Title = "TeltaLix Talleres";
        // The content draws up under the title bar and our own title bar carries the brand.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        if (File.Exists(icon)) AppWindow.SetIcon(icon);
        TitleIcon.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
            new System.Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png")));
        // Mica where the system supports it, otherwise desktop acrylic.
        SystemBackdrop = Microsoft.UI.Composition.SystemBackdrops.MicaController.IsSupported()
            ? new Microsoft.UI.Xaml.Media.MicaBackdrop()
            : new Microsoft.UI.Xaml.Media.DesktopAcrylicBackdrop();
        ApplyTheme(options.Theme ?? AppState.Prefs.Theme);
        Root.Language = AppState.S.Culture.Name;
        // Keeps the caption buttons in step with the app's resolved theme.
        Root.ActualThemeChanged += (_, _) => UpdateCaptionButtons();
        SizeWindow();
        // The handler touches the window, so it is queued on this window's dispatcher. Device
        // session and print station stop before re-routing, and Route only restarts them once the
        // shell is reached.
        AppState.Auth.SignedOut += () => DispatcherQueue.TryEnqueue(async () =>
        {
            DeviceSession.SignedOut();
            PrintStation.Stop();
            await Route();
        });
        // Not awaited, but Route catches its own exceptions.
        _ = Route(options.Page);
        if (!AppState.Demo) _ = CheckForUpdate();
    }

    async Task CheckForUpdate()
    {
        if (!await Updates.DownloadIfNewer()) return;
        UpdateBar.Message = AppState.T("windows.update.ready");
        RestartButton.Content = AppState.T("windows.update.restart");
        UpdateBar.IsOpen = true;
    }

    void OnRestart(object sender, RoutedEventArgs e) => Updates.RestartNow();

    // --- Size & position

    [DllImport("user32.dll")] static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out Rect value, int size);

    struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    // Sized in device-independent pixels (1280×820 unless a size was asked for), scaled to the
    // window's DPI, capped to the screen's work area and centred on it.
    void SizeWindow()
    {
        var handle = WindowNative.GetWindowHandle(this);
        // Scale from the window's DPI relative to 96. At 144 DPI, 1280×820 becomes 1920×1230, and
        // the height is then capped to the work area.
        var scale = GetDpiForWindow(handle) / 96.0;
        var work = DisplayArea
            .GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary)
            .WorkArea;
        var (logicalWidth, logicalHeight) = options.Size ?? (1280, 820);
        var width = Math.Min((int)(logicalWidth * scale), work.Width);
        var height = Math.Min((int)(logicalHeight * scale), work.Height);
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            work.X + (work.Width - width) / 2, work.Y + (work.Height - height) / 2, width, height));
        // MoveAndResize sets the outer frame, DWM's extended frame is the visible one — the gap is
        // the invisible resize border. When a size was explicitly asked for, measure that gap and
        // grow the frame by it, so the visible window has the requested size.
        if (options.Size is not null
            && DwmGetWindowAttribute(handle, /* DWMWA_EXTENDED_FRAME_BOUNDS */ 9, out var frame,
                Marshal.SizeOf<Rect>()) == 0)
        {
            // Measured after the first MoveAndResize, so grow and lift are the invisible border
            // widths. For example, with width 1000 and a visible frame of 986, grow is 14, the
            // outer width becomes 1014 and x moves left by 7 to stay centred.
            var grow = width - (frame.Right - frame.Left);
            var lift = height - (frame.Bottom - frame.Top);
            AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
                work.X + (work.Width - width - grow) / 2, work.Y + (work.Height - height - lift) / 2,
                width + grow, height + lift));
        }
    }

    /// <summary>The effective theme — resolved, matching what the caption buttons show.</summary>
    public Microsoft.UI.Xaml.ElementTheme Theme => Root.ActualTheme;

    public void ApplyTheme(string theme)
    {
        // Any other value, including null, follows the system theme.
        Root.RequestedTheme = theme switch
        {
            "light" => Microsoft.UI.Xaml.ElementTheme.Light,
            "dark" => Microsoft.UI.Xaml.ElementTheme.Dark,
            _ => Microsoft.UI.Xaml.ElementTheme.Default,
        };
        UpdateCaptionButtons();
    }

    // The OS paints the min/max/close glyphs from its own colour scheme, which need not match the
    // app's. Match them to the app's resolved theme instead.
    void UpdateCaptionButtons()
    {
        var titleBar = AppWindow.TitleBar;
        // ActualTheme is the resolved theme, so Default follows the system here.
        var dark = Root.ActualTheme == Microsoft.UI.Xaml.ElementTheme.Dark;
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonForegroundColor = dark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
        titleBar.ButtonHoverForegroundColor = dark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
        // Faint hover tint: alpha 0x15 is about 8% white on dark, and 0x0A about 4% black on
        // light.
        titleBar.ButtonHoverBackgroundColor = dark
            ? Microsoft.UI.ColorHelper.FromArgb(0x15, 255, 255, 255)
            : Microsoft.UI.ColorHelper.FromArgb(0x0A, 0, 0, 0);
    }

    // --- Routing

    public async Task Route(string page = null)
    {
        Loading.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        try
        {
            // Early returns still run the finally block, so the loading indicator is always
            // hidden.
            if (!await AppState.Auth.Restore())
            { RootFrame.Navigate(typeof(SignInPage)); return; }
            var memberships = await AppState.Data.MyMemberships();
            var approved = memberships.Where(m => m.Status == "approved").ToList();
            AppState.Shops = approved;
            // No approved workshop: the gate shows the requests still waiting for approval.
            var links = memberships
                .Where(m => m.Status == "pending")
                .ToList();

            if (approved.Count == 0)
            { RootFrame.Navigate(typeof(GatePage), new GateArgs(GateKind.Link, links, null)); return; }

            // Prefer the saved workshop; if it is no longer approved, fall back to the first
            // approved one.
            var current = approved.FirstOrDefault(m => m.Shop.Id == AppState.Prefs.ShopId) ?? approved[0];
            AppState.Current = current;
            // Before any gate: an abandoned laptop should come back asking for the password, not mid-setup.
            if (await SignOutIfIdle()) return;

            if (current.SetupDoneAt is null)
            { RootFrame.Navigate(typeof(GatePage), new GateArgs(GateKind.Setup, [], current)); return; }

            RootFrame.Navigate(typeof(ShellPage), page);
            // Started only on the path to the shell; sign-in, gate and offline paths leave them
            // stopped.
            DeviceSession.Start(this);
            PrintStation.Start(this);
        }
        catch (Exception e)
        {
            Log.Write($"route: {e}");
            // Any failure while routing is logged and ends on the offline gate rather than leaving
            // the frame blank.
            RootFrame.Navigate(typeof(GatePage), new GateArgs(GateKind.Offline, [], null));
        }
        finally { Loading.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; }
    }

    /// <summary>
    /// Signs out when the workshop's opening hours say the app has gone unused for too long. Last-used is
    /// stamped only here, on entry, so a long session is never cut off. Returns whether it signed out.
    /// </summary>
    public async Task<bool> SignOutIfIdle()
    {
        // In demo mode or with no current workshop it never signs out and never stamps last-used.
        if (AppState.Demo || AppState.Current is null) return false;
        var prefs = AppState.Prefs;
        if (prefs.LastUsed is DateTime previous && Rules.IdleExpired(AppState.Shop.OpeningHours, previous, DateTime.Now))
        {
            // Cleared before signing out, so the next entry after sign-in stamps a fresh time
            // instead of hitting the old expired stamp again.
            prefs.LastUsed = null;
            prefs.Save();
            Log.Write("signed out after being unused");
            await AppState.Auth.SignOut();
            RootFrame.Navigate(typeof(SignInPage));
            return true;
        }
        prefs.LastUsed = DateTime.Now;
        prefs.Save();
        return false;
    }

    /// <summary>
    /// Re-reads the approved workshops and keeps the current one if it is still among them,
    /// otherwise falls back to the first.
    /// </summary>
    public async Task ReloadShops()
    {
        AppState.Shops = (await AppState.Data.MyMemberships()).Where(m => m.Status == "approved").ToList();
        // If no approved workshops remain, Current becomes null.
        AppState.Current = AppState.Shops.FirstOrDefault(m => m.Shop.Id == AppState.Current?.Shop?.Id)
            ?? AppState.Shops.FirstOrDefault();
    }

    public Microsoft.UI.Xaml.XamlRoot XamlRootOrNull => Content.XamlRoot;
}
