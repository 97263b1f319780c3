/*
 * Pairs an existing appointment with a start time, an optional end time, and optionally a client
 * and vehicle.
 */
using TeltaLix.Talleres.Core;

namespace TeltaLix.Talleres.Views;

public sealed record AppointmentDraft(Appointment Existing, DateTime Starts, DateTime? Ends, ShopClient? Client = null, ShopVehicle? Vehicle = null);
