namespace TeltaLix.Talleres.Core;

/// <summary>
/// A print job for one of the shop's printers.
/// </summary>
public sealed class PrintJob
{
    public string Id { get; set; } = "";
    public string AppointmentId { get; set; } = "";
    /// <summary>
    /// A job created without a kind is an intake print.
    /// </summary>
    public string Kind { get; set; } = "intake";
    public System.DateTimeOffset CreatedAt { get; set; }
}
