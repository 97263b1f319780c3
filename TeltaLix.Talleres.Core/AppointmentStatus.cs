/*
 * Holds the fixed appointment status strings as shared constants, so callers compare against one
 * spelling.
 */
namespace TeltaLix.Talleres.Core;

public static class AppointmentStatus
{
    public const string Requested = "requested";
    public const string Scheduled = "scheduled";
    /// <summary>
    /// The string value uses an underscore, unlike the member name.
    /// </summary>
    public const string InShop = "in_shop";
    public const string Done = "done";
    public const string Cancelled = "cancelled";
}
