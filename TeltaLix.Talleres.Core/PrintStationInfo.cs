using System;

namespace TeltaLix.Talleres.Core;

/// <summary>
/// A receipt printer the shop has seen, with its last-seen time.
/// </summary>
public sealed class PrintStationInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// When this printer was last seen, with its offset kept.
    /// </summary>
    public DateTimeOffset SeenAt { get; set; }
}
