namespace TeltaLix.Talleres.Core;

/// <summary>Los campos comunes de un vehículo.</summary>
public interface IVehicleLike
{
    string Plate { get; }

    string Brand { get; }

    string Model { get; }

    /// <summary>
    /// Year can be null when a vehicle has no known year.
    /// </summary>
    int? Year { get; }
}
