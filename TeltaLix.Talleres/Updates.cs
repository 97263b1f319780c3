using System.Text.Json;
using Velopack;

namespace TeltaLix.Talleres;

/// <summary>Velopack against the talleres/ feed. Failures are only logged;
/// offline is an ordinary state for a shop computer.</summary>
public static class Updates
{
    public const string Source = "https://updates.example/talleres/";
    private static UpdateManager? manager;
    private static UpdateInfo? pending;

    /// <summary>Finds, downloads, and stages an update; true when one is staged.</summary>
    public static async Task<bool> DownloadIfNewer()
    {
        try
        {
            // Kept in a static so RestartNow can apply the same staged release.
            manager = new UpdateManager(Source);
            if (!manager.IsInstalled) return false;   // portable run: nothing to do
            var info = await manager.CheckForUpdatesAsync();
            if (info is null) return false;
            await manager.DownloadUpdatesAsync(info);
            pending = info;
            // apply the moment the person leaves, with no window of its own
            manager.WaitExitThenApplyUpdates(info.TargetFullRelease, silent: true, restart: false);
            return true;
        }
        catch (Exception e) { Log.Write($"update: {e.Message}"); return false; }
    }

    public static void RestartNow()
    {
        // Nothing was staged in this process, so there is nothing to restart into.
        if (manager is null || pending is null) return;
        try { manager.ApplyUpdatesAndRestart(pending.TargetFullRelease); }
        catch (Exception e) { Log.Write($"update: {e.Message}"); }
    }
}

/// <summary>`--check-update-and-exit`: check, download, and write the result as
/// JSON where the next interactive run can report it. Applying is opt-in through
/// `--apply`, so the automated path never interrupts a session on its own.</summary>
public static class UpdateCheck
{
    public const string Flag = "--check-update-and-exit";

    /// <summary>Returns the process exit code.</summary>
    public static int Run(string[] args)
    {
        var i = Array.IndexOf(args, Flag);
        // The next argument is the output path unless it is another option, so
        // "--check-update-and-exit --apply" writes to the default update-check.json.
        var target = i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[i + 1] : Path.Combine(AppState.DataFolder, "update-check.json");
        var apply = args.Contains("--apply");

        var result = new Dictionary<string, object?>
        {
            ["source"] = Updates.Source,
            ["checkedAt"] = DateTimeOffset.UtcNow.ToString("O"),
        };
        UpdateManager? manager = null;
        UpdateInfo? info = null;
        try
        {
            manager = new UpdateManager(Updates.Source);
            result["installed"] = manager.IsInstalled;
            result["current"] = manager.CurrentVersion?.ToString();
            // A portable run skips the check: the result shows installed false, no "found", and
            // the exit code is 0.
            if (manager.IsInstalled)
            {
                // Run is synchronous and returns an exit code, so the async calls are awaited by
                // blocking.
                info = manager.CheckForUpdatesAsync().GetAwaiter().GetResult();
                result["found"] = info?.TargetFullRelease.Version.ToString();
                if (info is not null)
                {
                    manager.DownloadUpdatesAsync(info).GetAwaiter().GetResult();
                    result["downloaded"] = true;
                    result["pendingRestart"] = manager.UpdatePendingRestart?.Version.ToString();
                }
            }
        }
        catch (Exception e) { result["error"] = e.Message; }

        // The result is written even after a failure so the error can be reported; a failed write
        // is only logged and leaves the exit code unchanged.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
            File.WriteAllText(target, JsonSerializer.Serialize(
                result, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { Log.Write($"update check: {e.Message}"); }

        // Applies only when a release was found and checking and downloading raised no error.
        if (apply && manager is not null && info is not null && !result.ContainsKey("error"))
            manager.ApplyUpdatesAndExit(info.TargetFullRelease);

        // Exit code 1 means the check or download threw.
        return result.ContainsKey("error") ? 1 : 0;
    }
}
