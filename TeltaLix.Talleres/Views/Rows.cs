using System;
using System.Collections.Generic;
using System.Linq;
using TeltaLix.Talleres.Controls;
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace TeltaLix.Talleres.Views;

/// <summary>One waiting-list row.</summary>
public sealed class ApptRow
{
    public Appointment Appointment { get; }

    /// <summary>The weekday the work is for; empty until a day is given.</summary>
    public string DayName { get; }
    public string DayNumber { get; }
    public string Time { get; }

    public string Plate { get; }
    public string Make { get; }
    public string Vehicle { get; }
    public string Client { get; }
    public string Work { get; }

    /// <summary>Whether the row has a title to show on its own line.</summary>
    public bool HasWork => Work.Length > 0;

    /// <summary>The work and the day, told for a row that no longer stands.</summary>
    public string CancelLine
    {
        get
        {
            var s = AppState.S;
            // A booked start wins over the day asked for. A requested date is placed at noon, and
            // only its date is shown.
            var at = Appointment.Starts ?? Appointment.RequestedDate?.ToDateTime(TimeOnly.FromTimeSpan(TimeSpan.FromHours(12)));
            var day = at is { } d ? s.T("home.cancelledFor", ("date", s.WeekdayShort(d) + " " + s.DayMonth(d))) : null;
            // Empty parts are dropped so no stray comma appears. With neither title nor day, the
            // line is empty.
            return string.Join(", ", new[] { Appointment.Title, day }.Where(x => !string.IsNullOrEmpty(x)));
        }
    }
    public string Line { get; }
    public bool HasPhone { get; }
    public string CallTip { get; }
    public bool Out { get; init; }

    /// <summary>
    /// The glyph and the tip follow Out, meaning "done" for rows going out and "in" for the rest.
    /// </summary>
    public string StepGlyph => Out ? "\uE8FB" : "\uE749";
    public string StepTip => AppState.T(Out ? "agenda.action.done" : "agenda.action.in");

    public ApptRow(Appointment a, DateTime? at = null)
    {
        Appointment = a;
        var s = AppState.S;
        // With no time given, the day name, number and time are empty strings, never null.
        DayName = at is { } d ? s.WeekdayShort(d) : "";
        DayNumber = at is { } n ? n.Day.ToString(s.Culture) : "";
        Time = at is { } t ? s.Time(t) : "";
        Plate = a.Vehicle?.Plate ?? "";
        Make = a.Vehicle?.Brand ?? "";
        Vehicle = a.Vehicle is { } vv ? Rules.VehicleName(vv) : "";
        Client = a.Client?.Name ?? "";
        Work = a.Title;
        // The day the client asked for is joined after the title. With neither, Line is empty.
        var wants = a.RequestedDate is { } r
            ? s.T("agenda.asks", ("date", s.DayMonth(r.ToDateTime(TimeOnly.FromTimeSpan(TimeSpan.FromHours(12))))))
            : null;
        Line = string.Join(", ", new[] { a.Title, wants }.Where(x => !string.IsNullOrEmpty(x)));
        HasPhone = !string.IsNullOrWhiteSpace(a.Client?.Phone);
        // The ! relies on HasPhone, which is only true for a non-blank phone.
        CallTip = HasPhone ? s.T("vehicle.overview.callButton") + " " + Rules.FormatPhone(a.Client!.Phone!) : "";
    }
}

/// <summary>One vehicle an owner has, as the log shows it.</summary>
public sealed class VehicleChip
{
    public string Plate { get; init; } = "";
    public string Make { get; init; } = "";
    public string Name { get; init; } = "";
}

/// <summary>One row of the client log.</summary>
public sealed class ClientRow
{
    public ShopClient Client { get; }
    public string Name => Client.Name;
    /// <summary>The owner's document, formatted.</summary>
    public string Document => Rules.FormatDocument(Client.Document);
    public string Phone { get; }
    public string Email => Client.Email ?? "";

    /// <summary>Every vehicle this owner has.</summary>
    public string Vehicles { get; }
    /// <summary>The first vehicle that has a plate.</summary>
    public string FirstPlate { get; }
    public List<VehicleChip> VehicleItems { get; }

    public ClientRow(ShopClient c, IReadOnlyDictionary<string, string> insurers)
    {
        Client = c;
        Phone = Rules.FormatPhone(c.Phone);
        // Vehicles without a plate are skipped. With none at all, FirstPlate is empty.
        FirstPlate = c.Vehicles.FirstOrDefault(v => !string.IsNullOrEmpty(v.Plate))?.Plate ?? "";
        Vehicles = string.Join(", ", c.Vehicles.Select(v => Rules.VehicleName(v)).Where(x => x.Length > 0));
        // With several vehicles, or when no model names anything, use the full line.
        if (c.Vehicles.Count > 1 || Vehicles.Length == 0)
            Vehicles = string.Join(", ", c.Vehicles.Select(Rules.VehicleLine).Where(x => x.Length > 0));
        // There is one chip per vehicle, including vehicles with no plate or name.
        VehicleItems = c.Vehicles.Select(v => new VehicleChip
        {
            Plate = v.Plate ?? "",
            Make = v.Brand ?? "",
            Name = Rules.VehicleName(v)
        }).ToList();

        // Insurers by name, deduplicated.
        Insurers = string.Join(", ", c.Vehicles.Select(v => v.InsurerId).Where(x => x is not null).Distinct()
            .Select(id => insurers.TryGetValue(id!, out var n) ? n : id));
    }

    public string Insurers { get; }
    public bool HasDocument => Document.Length > 0;
    public bool HasEmail => Email.Length > 0;
    /// <summary>Searching by plate only has one answer when there is one vehicle.</summary>
    public bool HasPlate => FirstPlate.Length > 0 && Client.Vehicles.Count == 1;
}

/// <summary>One row of the vehicle log: everything the shop knows about a vehicle, in one line.</summary>
public sealed class VehicleRow
{
    public ShopVehicle Vehicle { get; }
    public string Plate => Vehicle.Plate ?? "";
    public string Make => Vehicle.Brand ?? "";
    public string Name { get; }
    public string Details { get; }
    public bool HasPlate => Plate.Length > 0;

    /// <summary>The plate as one unbroken, upper-case token.</summary>
    public string PlateText => Plate.Replace(" ", "").ToUpperInvariant();

    public string TaxId => Vehicle.TaxId ?? "";
    public bool HasTaxId => TaxId.Length > 0;
    public string TaxIdLine => HasTaxId ? AppState.T("vehicle.fieldTaxId") + " " + TaxId : "";

    /// <summary>The chassis number, labelled with its long name.</summary>
    public string Vin => Vehicle.Vin ?? "";
    public string VinLine => HasVin ? AppState.T("vehicle.fieldVinLong") + " " + Vin : "";
    public bool HasVin => Vin.Length > 0;

    /// <summary>The insurer's name, from the shop's own lookup table.</summary>
    public string Insurer { get; }
    public bool HasInsurer => Insurer.Length > 0;

    public VehicleRow(ShopVehicle v, IReadOnlyDictionary<string, string> insurers)
    {
        var s = AppState.S;
        Vehicle = v;
        Name = Rules.VehicleName(v);
        // An insurer id missing from the table shows as the id itself, and no id gives an empty
        // string. Details follows the same rule but leaves a missing insurer out.
        Insurer = v.InsurerId is { } i && insurers.TryGetValue(i, out var n) ? n : (v.InsurerId ?? "");

        // Tax id, chassis number and insurer, whichever are known.
        Details = string.Join(", ", new[]
        {
            string.IsNullOrEmpty(v.TaxId) ? null : s.T("vehicle.fieldTaxId") + " " + v.TaxId,
            string.IsNullOrEmpty(v.Vin) ? null : s.T("vehicle.fieldVinLong") + " " + v.Vin,
            v.InsurerId is { } iid && insurers.TryGetValue(iid, out var name) ? name : v.InsurerId
        }.Where(x => x is not null));
    }
}

/// <summary>One vehicle in the shop and what it is in for.</summary>
public sealed class InShopRow
{
    public Appointment Appointment { get; }
    public string Plate => Appointment.Vehicle?.Plate ?? "";
    public string Make => Appointment.Vehicle?.Brand ?? "";
    public string Vehicle => Appointment.Vehicle is { } v ? Rules.VehicleName(v) : "";
    public string Owner => Appointment.Client?.Name ?? "";
    /// <summary>
    /// With no phone the email stands in, so HasPhone is also true when only an email is known.
    /// </summary>
    public string Phone => string.IsNullOrWhiteSpace(Appointment.Client?.Phone) ? Appointment.Client?.Email ?? "" : Rules.FormatPhone(Appointment.Client!.Phone!);
    public bool HasPhone => Phone.Length > 0;

    /// <summary>What is being done to it right now, if the crew has said so.</summary>
    public string Stage
    {
        get
        {
            // Only the first stage is read. A car with no stages shows as undocumented.
            if (Appointment.Stages?.FirstOrDefault() is not { } s)
                return AppState.T("inShop.undocumented");
            // The area and name are joined with ": ". A progress log without a name is titled by
            // the car's stage count, so 3 stages give the log title with n = 3.
            return string.Join(": ", new[]
            {
                s.Area is { } ar ? AppState.T("work.area." + ar) : null,
                s.Kind == "final" ? AppState.T("work.finalTitle")
                    : string.IsNullOrWhiteSpace(s.Name) ? AppState.T("work.logTitle", ("n", Appointment.StageCount)) : s.Name
            }.Where(x => !string.IsNullOrEmpty(x)));
        }
    }

    public string Work => Appointment.Title;
    /// <summary>Whether there is a description to show on its own line.</summary>
    public bool HasWork => Work.Length > 0;

    /// <summary>When it came into the shop, if known.</summary>
    public string Since => Appointment.Starts is { } t ? AppState.T("inShop.since", ("date", AppState.S.WhenInSentence(t))) : "";

    /// <summary>When it is supposed to go out, if planned.</summary>
    public string Until => Appointment.Ends is { } t ? AppState.T("inShop.until", ("date", AppState.S.WhenInSentence(t))) : "";
    public bool HasUntil => Until.Length > 0;

    public ShopColour.Swatch? Swatch { get; }
    /// <summary>The shop's own paint name, or else the colour family.</summary>
    public string ColourName => Swatch is { } w ? w.Label ?? AppState.T($"native.vehicle.colorFamily{w.Family}") : "";
    public bool HasColour => Swatch is not null;
    public Microsoft.UI.Xaml.Media.SolidColorBrush? ColourBrush => VehicleTag.Brush(Swatch);

    /// <param name="colours">The colour register by vehicle id.</param>
    public InShopRow(Appointment a, IReadOnlyDictionary<string, string>? colours = null)
    {
        Appointment = a;
        // The register is looked up only when the appointment has a vehicle id and colours were
        // passed. Otherwise null goes to Pick, together with the vehicle's own colour.
        Swatch = ShopColour.Pick(a.ClientVehicleId is { } vid && colours is not null
            && colours.TryGetValue(vid, out var n) ? n : null, a.Vehicle?.Color);
    }
}

/// <summary>One vehicle from the log, with what the web already knows about it.</summary>
public sealed class HistoryRow
{
    public HistoryVehicle History { get; }
    public string Plate => History.Vehicle.Plate ?? "";
    public string Make => History.Vehicle.Brand ?? "";
    public string Vehicle => Rules.VehicleName(History.Vehicle);
    public string Owner => History.Client?.Name ?? "";
    public string Meta { get; }

    public HistoryRow(HistoryVehicle g)
    {
        var s = AppState.S;
        History = g;
        // One visit takes its own wording. Any other count, zero included, takes the plural with
        // n.
        var visits = g.Visits.Count == 1 ? s.T("history.visitsOne") : s.T("history.visits", ("n", g.Visits.Count));
        // The last visit is shown in local time, with its year.
        var last = g.Last is { } d ? s.T("history.last", ("date", s.DayMonth(d.LocalDateTime) + " " + d.LocalDateTime.Year.ToString(s.Culture))) : null;
        Meta = string.Join(", ", new[] { visits, last }.Where(x => !string.IsNullOrEmpty(x)));
    }
}

/// <summary>How work-in-progress media is described, in words.</summary>
public static class WorkText
{
    /// <summary>The media of a piece of work, counted by kind.</summary>
    public static string CountLine(IEnumerable<WorkPhoto> photos)
    {
        var s = AppState.S;
        var all = photos.ToList();
        return string.Join(", ", new[]
        {
            Count("photo", "work.countOne", "work.count"),
            Count("video", "work.videoOne", "work.videos"),
            Count("audio", "work.audioOne", "work.audios")
        }.Where(x => x is not null));

        string? Count(string media, string one, string many)
        {
            // Media are counted by exact name, so any other kind is not counted.
            var n = all.Count(p => p.Media == media);
            // A kind with no items is left out. For example, 2 photos and 1 audio give two parts
            // and no video part, and no media at all gives an empty string.
            return n switch { 0 => null, 1 => s.T(one), _ => s.T(many, ("n", n)) };
        }
    }
}
