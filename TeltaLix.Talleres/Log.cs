namespace TeltaLix.Talleres;

/// <summary>One timestamped line per event in the data folder's log. A log that can't be written is skipped.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string text)
    {
        try
        {
            // Serialises appends from concurrent callers in this process so lines don't
            // interleave.
            lock (Gate)
            {
                // Created on every write, so a removed folder comes back.
                Directory.CreateDirectory(AppState.DataFolder);
                File.AppendAllText(Path.Combine(AppState.DataFolder, "talleres.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {text}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
