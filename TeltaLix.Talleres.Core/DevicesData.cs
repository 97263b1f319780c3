using System;
using System.Collections.Generic;

namespace TeltaLix.Talleres.Core;

/// <summary>
/// A device that has used the shop, tracked for its access status.
/// No SignedOutAt = signed in; with it = signed out.
/// </summary>
public sealed class ShopDevice
{
    public string Id { get; set; } = "";
    /// <summary>Displayed name.</summary>
    public string Alias { get; set; } = "";
    /// <summary>
    /// A device created without a platform reads as "ios".
    /// </summary>
    public string Platform { get; set; } = "ios";
    public string? Model { get; set; }
    public DateTimeOffset SeenAt { get; set; }
    /// <summary>
    /// Set once the device signs out.
    /// </summary>
    public DateTimeOffset? SignedOutAt { get; set; }
}

/// <summary>
/// The list of devices, with the printers the shop has seen.
/// </summary>
public sealed record DevicesData(List<ShopDevice> Devices, List<PrintStationInfo>? Stations);
