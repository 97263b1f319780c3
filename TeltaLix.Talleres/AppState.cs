using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using TeltaLix.Talleres.Core;

namespace TeltaLix.Talleres;

/// <summary>
/// What every page shares: the texts, the backend (the sample data when the build names none),
/// the signed-in shop and this device's preferences.
/// </summary>
public static class AppState
{
    // First: the session store and the log read it while the rest is set up.
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaLix", "Talleres");

    /// <summary>
    /// Texts load from the Strings folder next to the executable, in the current UI language.
    /// </summary>
    public static Strings S { get; } = Strings.Load(Path.Combine(AppContext.BaseDirectory, "Strings"),
        Strings.LanguageOf(CultureInfo.CurrentUICulture), CultureInfo.CurrentUICulture);

    public static string T(string key, params (string Name, object Value)[] args) => S.T(key, args);

    /// <summary>
    /// Static fields initialise in textual order, so Client must stay above Demo, Data and Auth,
    /// which all read it.
    /// </summary>
    private static readonly SupabaseClient Client = new(BuildConfig.SupabaseUrl, BuildConfig.SupabaseAnonKey, new SessionStore())
    {
        UserAgent = DeviceStats.UserAgent(BuildConfig.Version, Environment.OSVersion.Version, RuntimeInformation.OSArchitecture),
    };

    /// <summary>No backend in this build: the sample data stands in for it.</summary>
    public static bool Demo { get; } = !Client.Configured;

    /// <summary>
    /// The same instance serves as both Data and Auth, so demo sign-in and demo data share one
    /// state.
    /// </summary>
    private static readonly DemoData? Sample = Demo ? new DemoData() : null;

    public static IWorkshopData Data { get; } = Sample ?? (IWorkshopData)new LiveData(Client);

    public static IWorkshopAuth Auth { get; } = Sample ?? (IWorkshopAuth)new LiveAuth(Client);

    /// <summary>The sample data lives in a fixed week; the live app in the clock's.</summary>
    public static DateTime Now => Demo ? DemoData.Now : DateTime.Now;

    public static Preferences Prefs { get; } = Preferences.Load();

    /// <summary>The approved memberships, and the one this device works.</summary>
    public static List<Membership> Shops { get; set; } = [];

    public static Membership? Current { get; set; }

    /// <summary>
    /// Valid only after a shop is chosen; with Current or its Shop null this throws
    /// NullReferenceException.
    /// </summary>
    public static Shop Shop => Current!.Shop!;

    private const string Site = "https://teltalix.example";

    /// <summary>A page of the web site.</summary>
    public static string Web(string path) => Site + path;

    /// <summary>Opens a link (web, tel:, mailto:) with the system's default handler.</summary>
    public static void Open(string url)
    {
        // UseShellExecute hands the link to the system's default handler. Failures are only
        // logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write($"open {url}: {e.Message}"); }
    }
}
