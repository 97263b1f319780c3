using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeltaLix.Talleres.Core;

/// <summary>
/// One options instance serves every read and write of the REST rows. A number sent as a string,
/// such as "2019", still binds to an int or double member. Because nothing is ignored, a null
/// member is written out as an explicit JSON null rather than left out of the body.
/// </summary>
public static class Json
{
    /// <summary>
    /// The rows come from PostgREST as snake_case, and a stray null where the
    /// model expects a string has to fall back to the default instead of
    /// failing the whole read.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}

public sealed class Phone
{
    /// <summary>
    /// The explicit names pin the keys instead of relying on how the naming policy splits letters
    /// and digits.
    /// </summary>
    [JsonPropertyName("e164")] public string E164 { get; set; } = "";
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("whatsapp")] public bool? Whatsapp { get; set; }
}

/// <summary>One day of <c>shops.opening_hours</c>, local time.</summary>
public sealed class OpeningDay
{
    /// <summary>
    /// ISO day number: 1 for Monday through 7 for Sunday, as Rules.IsoDay computes it.
    /// Rules.HoursText indexes its day names with Day - 1, so a value outside 1–7 throws there.
    /// </summary>
    [JsonPropertyName("day")] public int Day { get; set; }
    /// <summary>
    /// Open and Close must be zero-padded "HH:mm". OpeningSlot and DayHours read the hour from the
    /// first two characters and the minutes from positions 3–4.
    /// </summary>
    [JsonPropertyName("open")] public string Open { get; set; } = "08:00";
    [JsonPropertyName("close")] public string Close { get; set; } = "18:00";
}

public sealed class Shop
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<Phone>? Phones { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? Department { get; set; }
    public string? City { get; set; }
    public List<string>? Services { get; set; }
    public string? LogoPath { get; set; }
    public bool Published { get; set; }

    /// <summary>repair_shop or body_shop.</summary>
    public string? Kind { get; set; }
    public string? Brand { get; set; }
    public List<string>? ServedBrands { get; set; }
    public bool AllBrands { get; set; }
    public List<string>? OfficialBrands { get; set; }
    public List<string>? InsurerIds { get; set; }

    /// <summary>#rrggbb, stored as hex. A null clears the color, so blank means default.</summary>
    public string? AccentColor { get; set; }

    /// <summary>The premium second accent varied over (wordmark, border, top band).</summary>
    [JsonPropertyName("accent2_color")] public string? Accent2Color { get; set; }

    /// <summary>Weekly hours of service, feeding the booking page and the directory.</summary>
    public List<OpeningDay>? OpeningHours { get; set; }
    public string? MapsUrl { get; set; }

    /// <summary>Where the map label points, so a card centres on the shop.</summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }

    /// <summary>
    /// Blank parts are skipped so no stray ", " appears. With all three blank the result is "".
    /// </summary>
    [JsonIgnore]
    public string Place => string.Join(", ", new[] { Address, City, Department }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// First letter of at most the first two words: "taller del sur" gives "TD". An empty or
    /// all-space name gives "".
    /// </summary>
    [JsonIgnore]
    public string Initials => string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2).Select(w => char.ToUpperInvariant(w[0])));
}

public sealed class Membership
{
    public string Id { get; set; } = "";

    public string Status { get; set; } = "pending";

    /// <summary>
    /// Null until the Datos-del-taller form has been completed once, which keeps
    /// it failing open: a row that predates this column still lands on the
    /// dashboard instead of being stranded in setup forever.
    /// </summary>
    public DateTimeOffset? SetupDoneAt { get; set; }

    public Shop? Shop { get; set; }
}

/// <summary>The plate/brand/model triple the app keeps in every widened shape.</summary>
public sealed class VehicleRef : IVehicleLike
{
    public string Id { get; set; } = "";
    public string? Plate { get; set; }
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public int? Year { get; set; }
    public string? Color { get; set; }
}

public sealed class AppointmentClient
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
}

/// <summary>
/// One proposed stage. <c>Kind</c> is what gets copied into the new log, so the
/// three checkpoints deliver on drop-off, completion and pickup, and Area is the
/// room label read when the stage runs.
/// </summary>
public sealed class StageRow
{
    public string? Name { get; set; }
    public string Kind { get; set; } = "progress";
    public string? Area { get; set; }
}

/// <summary>
/// One visit. The vehicle, client and stages come nested because the app prices
/// and plans an order from the same row, and a second round trip for each would
/// leave a half-built card on screen.
/// </summary>
public sealed class Appointment
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string? ClientId { get; set; }
    /// <summary>
    /// When set, Rules.GroupVisits groups the history by this link instead of by the nested
    /// vehicle's id.
    /// </summary>
    public string? ClientVehicleId { get; set; }
    public string? VehicleId { get; set; }

    /// <summary>
    /// The casetero history the casetero link is written back into.
    /// </summary>
    public string? ServiceRecordId { get; set; }

    public string Source { get; set; } = "shop";

    public string Status { get; set; } = "scheduled";
    public string Title { get; set; } = "";
    public string? Service { get; set; }
    public string? Notes { get; set; }
    public string? ClaimNumber { get; set; }
    public DateOnly? RequestedDate { get; set; }

    /// <summary>
    /// An open span carries no duration and fills one day, which is how a car that
    /// spans several days reads in the list. Null on both is a withdrawn request:
    /// it sits in "pendientes", not in an agenda cell.
    /// </summary>
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset? EndsAt { get; set; }

    public AppointmentClient? Client { get; set; }
    public VehicleRef? Vehicle { get; set; }
    public List<StageRow>? Stages { get; set; }

    /// <summary>
    /// Zero when Stages did not come back, so callers need no null check.
    /// </summary>
    [JsonIgnore] public int StageCount => Stages?.Count ?? 0;

    // What the agenda cell is drawn from. Local time, which is what its hours
    // mean, and the end defaults to an hour after the start as the site does.
    [JsonIgnore] public DateTime? Starts => StartsAt?.LocalDateTime;
    [JsonIgnore] public DateTime? Ends => EndsAt?.LocalDateTime;

    /// <summary>A long job overruns into a dashed band instead of clipping the next car.</summary>
    public (DateTime From, DateTime To)? Span()
    {
        // Without a start there is no span, so the visit never widens the planner's shown days.
        if (Starts is not { } from) return null;
        var to = Ends ?? from.AddHours(1);
        var now = DateTime.Now;
        // An in-shop car past its planned end stretches to now, rounded up to the next quarter
        // hour. At 10:07 the band ends at 10:15. At exactly 10:15:00 it stays at 10:15, because of
        // the "- 1" before the division. The result reads the clock, so it changes between calls.
        if (Status == "in_shop" && to < now)
            return (from, new DateTime((now.Ticks + TimeSpan.TicksPerMinute * 15 - 1) / (TimeSpan.TicksPerMinute * 15) * (TimeSpan.TicksPerMinute * 15)));
        return (from, to);
    }
}

/// <summary>
/// A casetero vehicle, widened with the condition data so an admission and a
/// policy can be priced off the same row. The vehicle-only copy belongs to no
/// client and is never edited here.
/// </summary>
public sealed class ShopVehicle : IVehicleLike
{
    public string Id { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string? Plate { get; set; }
    public string? Department { get; set; }
    public string? TaxId { get; set; }
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public string? Trim { get; set; }
    public int? Year { get; set; }
    public string? Color { get; set; }
    public string? Vin { get; set; }
    public string? EngineNumber { get; set; }
    public string? VehicleType { get; set; }
    public string? FuelType { get; set; }
    [JsonPropertyName("engine_cc")] public int? EngineCc { get; set; }
    public int? Passengers { get; set; }
    public string? RegisteredOn { get; set; }
    public string? CardIssuedOn { get; set; }
    public string? Affectation { get; set; }
    public string? DivNumber { get; set; }
    public int? Cylinders { get; set; }
    public int? LoadKg { get; set; }
    public int? GrossWeightKg { get; set; }
    public int? Axles { get; set; }
    public string? InsurerId { get; set; }
    public string? VehicleId { get; set; }
    public bool Deleted { get; set; }
}

public sealed class ShopClient
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Document { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public string Source { get; set; } = "manual";
    public DateTimeOffset? CreatedAt { get; set; }
    /// <summary>
    /// Never null unless set so; Rules.ClientMatches iterates it without a null check.
    /// </summary>
    public List<ShopVehicle> Vehicles { get; set; } = [];
}

public sealed class InsurerOption
{
    public string Id { get; set; } = "";
    public string Brand { get; set; } = "";
}

public sealed class BrandOption
{
    public string Brand { get; set; } = "";
    public string? LogoUrl { get; set; }
    public string? Mark { get; set; }
}

/// <summary>
/// The essential slice of the persona's <c>SharedProfile</c>, the same
/// <c>government.principal</c> the CT search reads, so a reopened taller shows
/// who the client is, what the card says and which policy is on file.
/// Everything optional: an org profile or a hand-filled card carries some of it.
/// </summary>
public sealed class SharedData
{
    public List<SharedPerson> People { get; set; } = [];
    public List<SharedPolicy> Policies { get; set; } = [];

    /// <summary>
    /// The client's own descriptive card (e-Gob vehicle data, e-taller taller
    /// record, hand-filled detail), a raw JSON tree rendered generically.
    /// </summary>
    public Dictionary<string, System.Text.Json.JsonElement>? Libreta { get; set; }
}

public sealed class SharedPerson
{
    public string? Name { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public SharedLicense? License { get; set; }
}

public sealed class SharedLicense
{
    /// <summary>The card number the lookups key off.</summary>
    public string? DocNumber { get; set; }

    public string? FullName { get; set; }

    /// <summary>yyyy-MM-dd; the client card shows dd/MM/yyyy.</summary>
    public string? ExpiryDate { get; set; }
    public List<string>? Categories { get; set; }

    /// <summary>e.g. "ConCorrectores o Lentes".</summary>
    public string? Restrictions { get; set; }
}

public sealed class SharedPolicy
{
    public string? InsurerId { get; set; }
    public string? PolicyNumber { get; set; }

    /// <summary>yyyy-MM-dd, client card shows dd/MM/yyyy.</summary>
    public string? ValidFrom { get; set; }

    public string? ValidTo { get; set; }
    public bool? HasMercosurCard { get; set; }
}

/// <summary>
/// What the casetero's client drawer edits and a registration form creates: the
/// person, where to write to them and how to reach them.
/// </summary>
public sealed class ClientDraft
{
    public string Name { get; set; } = "";
    public string Document { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>
    /// Nulls become "" so every form field binds to a string.
    /// </summary>
    public static ClientDraft Of(ShopClient c) => new()
    {
        Name = c.Name, Document = c.Document ?? "", Phone = c.Phone ?? "",
        Email = c.Email ?? "", Address = c.Address ?? "", Notes = c.Notes ?? "",
    };
}

public sealed class VehicleDraft
{
    public string Plate { get; set; } = "";
    public string TaxId { get; set; } = "";
    public string Department { get; set; } = "";
    public string Brand { get; set; } = "";
    public string Model { get; set; } = "";
    public string Trim { get; set; } = "";
    public string Year { get; set; } = "";
    public string Vin { get; set; } = "";
    public string EngineNumber { get; set; } = "";
    public string Color { get; set; } = "";
    public string VehicleType { get; set; } = "";

    /// <summary>The part of a row no form edits, carried through untouched.</summary>
    public string? InsurerId { get; set; }

    /// <summary>Whether anything has been typed, so an empty form does not save.</summary>
    public bool HasData => new[] { Plate, Brand, Model, Vin }.Any(s => !string.IsNullOrWhiteSpace(s));

    /// <summary>
    /// Year becomes text for the form. InsurerId is copied as is because no form field edits it.
    /// </summary>
    public static VehicleDraft Of(ShopVehicle v) => new()
    {
        Plate = v.Plate ?? "", TaxId = v.TaxId ?? "", Department = v.Department ?? "",
        Brand = v.Brand ?? "", Model = v.Model ?? "", Trim = v.Trim ?? "", Year = v.Year?.ToString() ?? "",
        Vin = v.Vin ?? "", EngineNumber = v.EngineNumber ?? "", Color = v.Color ?? "",
        VehicleType = v.VehicleType ?? "", InsurerId = v.InsurerId,
    };
}

/// <summary>What the "Datos" tab edits on an existing shop.</summary>
public sealed class ShopDraft
{
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string Department { get; set; } = "";
    public string City { get; set; } = "";
    public List<string> Services { get; set; } = [];

    /// <summary>
    /// Only the first phone's E.164 value is edited. Services keep only values listed in
    /// Rules.WorkshopServices, in that list's order, so unknown or repeated entries drop out.
    /// </summary>
    public static ShopDraft Of(Shop s) => new()
    {
        Name = s.Name,
        Phone = s.Phones?.FirstOrDefault()?.E164 ?? "",
        Email = s.Email ?? "",
        Address = s.Address ?? "",
        Department = s.Department ?? "",
        City = s.City ?? "",
        Services = Rules.WorkshopServices.Where(x => s.Services?.Contains(x) ?? false).ToList(),
    };
}

/// <summary>A checklist item to tick off, or a note line kept for the record.</summary>
public sealed class WorkLog
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "progress";
    public string? Name { get; set; }
    public string? Note { get; set; }
    public string? Area { get; set; }
    public string? AppointmentId { get; set; }
    /// <summary>
    /// Not nullable: a missing created_at reads as the default value, which sorts first where
    /// Rules.GroupCaptures orders by it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>A log's media, slimmed to the part the report needs.</summary>
public sealed class WorkPhoto
{
    public string Id { get; set; } = "";
    public string LogId { get; set; } = "";
    public string Path { get; set; } = "";
    public string? Note { get; set; }

    /// <summary>photo or video, matching the site's two captures.</summary>
    public string Media { get; set; } = "photo";

    /// <summary>When the moment itself happened, so an upload keeps the time pulled from the file.</summary>
    public DateTimeOffset? TakenAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>Where in the cabin the shot was taken, so one sitting can carry several.</summary>
    public string? Step { get; set; }

    /// <summary>A close-up, so the report never mistakes it for the car.</summary>
    public bool Detail { get; set; }

    /// <summary>
    /// Milliseconds, shown as "m:ss" by Rules.Duration.
    /// </summary>
    public long? DurationMs { get; set; }

    /// <summary>Where a close-up sits on the car, so the report can show one sitting with every one of its points.</summary>
    public double? PinX { get; set; }
}

/// <summary>
/// One photo, carrying the angle it was taken from and a pin telling the workshop
/// what large the shot belongs to. Named for what the filter and the report read:
/// one group per angle, and a group closes when the next begins, so the same angle
/// taken again starts a new one rather than joining the last.
/// </summary>
public sealed record CaptureGroup(string? Step, List<WorkPhoto> Items);

/// <summary>One vehicle's visits through the shop, newest first.</summary>
public sealed class HistoryVehicle
{
    /// <summary>
    /// The visits' ClientVehicleId, or the vehicle id when none is set; see Rules.GroupVisits.
    /// </summary>
    public string Key { get; set; } = "";
    public VehicleRef Vehicle { get; set; } = new();
    public AppointmentClient? Client { get; set; }
    /// <summary>
    /// Filled and sorted newest first by Rules.GroupVisits.
    /// </summary>
    public List<Appointment> Visits { get; } = [];
    /// <summary>
    /// Start of the newest visit. It is null when that visit has no start, which puts the vehicle
    /// last in the list.
    /// </summary>
    public DateTimeOffset? Last { get; set; }
}
