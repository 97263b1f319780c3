using System.Reflection;

namespace TeltaLix.Talleres;

/// <summary>
/// What the build wrote into the assembly: the app's version and the backend's address and anon
/// key (the MSBuild properties SupabaseUrl and SupabaseAnonKey, empty in a plain build).
/// </summary>
public static class BuildConfig
{
    private static readonly Assembly Me = typeof(BuildConfig).Assembly;

    public static string Version { get; } = Me.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string SupabaseUrl { get; } = Metadata("SupabaseUrl");

    public static string SupabaseAnonKey { get; } = Metadata("SupabaseAnonKey");

    /// <summary>
    /// An absent attribute gives an empty string, never null.
    /// </summary>
    private static string Metadata(string key) =>
        Me.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value ?? "";
}
