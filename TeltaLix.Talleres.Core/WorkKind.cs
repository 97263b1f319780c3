namespace TeltaLix.Talleres.Core;

/// <summary>El tipo de una entrada del diario de trabajo.</summary>
public static class WorkKind
{
    /// <summary>
    /// These are the values passed as kind to StartWorkLog.
    /// </summary>
    public const string Progress = "progress";

    public const string Final = "final";
}
