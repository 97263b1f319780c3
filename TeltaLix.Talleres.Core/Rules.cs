using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeltaLix.Talleres.Core;

/// <summary>
/// The teltalix's pure decisions: dates and opening hours, documents, phones, plates, makes,
/// captures and searches.
/// </summary>
public static class Rules
{
    /// <summary>What a repair is called: "cambio de aceite" + "8 L 5W30" → "cambio de aceite, 8 L 5W30".</summary>
    public static string WorkTitle(string serviceLabel, string description)
        => string.Join(", ",
            new[] { serviceLabel.Trim(), description.Trim() }.Where(x => x.Length > 0));

    /// <summary>Inverse of WorkTitle, for short editing forms; EXACT so a manual title round-trips.</summary>
    public static string WorkDescription(string title, string serviceLabel)
    {
        // The label is trimmed, the title is not. A title built by WorkTitle from "cambio de
        // aceite" and "8 L 5W30" gives back "8 L 5W30". A title not starting with "label, " comes
        // back whole.
        var label = serviceLabel.Trim();
        if (label.Length == 0) return title;
        // A title that is only the label had an empty description.
        if (title == label) return "";
        return title.StartsWith(label + ", ", StringComparison.Ordinal)
            ? title[(label.Length + 2)..]
            : title;
    }

    /// <summary>The Monday on/before `d`, local midnight.</summary>
    public static DateTime WeekStart(DateTime d)
    {
        var x = d.Date;
        // DayOfWeek counts Sunday as 0. Adding 6 mod 7 gives the days since Monday, so a Wednesday
        // steps back 2 and a Sunday back 6.
        return x.AddDays(-(((int)x.DayOfWeek + 6) % 7));
    }

    /// <summary>ISO day of the week: Mon=1 … Sun=7.</summary>
    public static int IsoDay(DateTime d) => ((int)d.DayOfWeek + 6) % 7 + 1;

    /// <summary>
    /// A null or empty plan means Monday to Friday.
    /// </summary>
    public static HashSet<int> WorkingDays(IReadOnlyCollection<OpeningDay>? hours)
        => hours is { Count: > 0 }
            ? hours.Select(h => h.Day).ToHashSet()
            : [1, 2, 3, 4, 5];

    /// <summary>The next `n` working days from `now`, kept whole for switching panes (`to` = last + 1).</summary>
    public static (DateTime from, DateTime to) NextWorkingDays(
        IReadOnlyCollection<OpeningDay> hours, int n, DateTime now)
    {
        var open = WorkingDays(hours);
        // The range starts today even when today is closed; only the end moves.
        var from = now.Date;
        var d = from;
        var picked = 0;
        // No working day in the plan: stop after 60 days instead of looking forever.
        for (var scanned = 0; scanned < 60 && picked < n; scanned++)
        {
            if (open.Contains(IsoDay(d))) picked++;
            d = d.AddDays(1);
        }
        // The end is exclusive, the day after the last picked one. On a Friday with n = 2 and a
        // Mon–Fri plan, Friday and Monday are picked and the end is Tuesday. If fewer than n days
        // turn up in 60, the end is 60 days out.
        return (from, d);
    }

    /// <summary>The opening span that contains or follows `from` (08–18 on a shop with no plan); the
    /// current hour when none comes within two weeks.</summary>
    public static (DateTime from, DateTime to) OpeningSlot(
        IReadOnlyCollection<OpeningDay>? hours, DateTime from)
    {
        // Same default plan as DayHours: 08:00–18:00, Monday to Friday.
        var days = hours is { Count: > 0 } h ? h.ToList() : Enumerable.Range(1, 5)
            .Select(h => new OpeningDay { Day = h, Open = "08:00", Close = "18:00" })
            .ToList();
        // Fixed-position parse: "8:00" fails on "8:" and throws.
        TimeSpan At(string t) => new(int.Parse(t[..2], CultureInfo.InvariantCulture),
            int.Parse(t[3..5], CultureInfo.InvariantCulture), 0);
        var day = from.Date;
        for (var scanned = 0; scanned < 14; scanned++)
        {
            var d = days.FirstOrDefault(x => x.Day == IsoDay(day));
            if (d != null)
            {
                var end = day + At(d.Close);
                // A day qualifies while its close is still ahead, so the span can begin before
                // `from`. At Tuesday 17:00 on an 08–18 plan it returns Tuesday 08:00–18:00. At
                // 19:00 it returns Wednesday's span.
                if (end > from) return (day + At(d.Open), end);
            }
            day = day.AddDays(1);
        }
        // Truncated to the hour: 14:37 yields 14:00–15:00.
        var anytime = from.Date.AddHours(from.Hour);
        return (anytime, anytime.AddHours(1));
    }

    /// <summary>Whether a suggestion has lapsed: five missed working days on a fixed plan, ten days
    /// without one.</summary>
    public static bool IdleExpired(
        IReadOnlyCollection<OpeningDay>? hours, DateTime lastUsed, DateTime now)
    {
        // With no plan, every calendar day counts as missed and the threshold is 10.
        var open = (hours ?? []).Select(h => h.Day).ToHashSet();
        var missed = 0;
        // Only days strictly between the last use and today count. Last used on a Monday, checked
        // the next Monday on a Mon–Fri plan, gives Tuesday to Friday: 4, not yet expired.
        for (var d = lastUsed.Date.AddDays(1); d < now.Date; d = d.AddDays(1))
            if (open.Count == 0 || open.Contains(IsoDay(d))) missed++;
        return missed >= (open.Count > 0 ? 5 : 10);
    }

    /// <summary>The planner's vertical span: earliest open to latest close (08–18 on a shop without a plan).</summary>
    public static (int from, int to) DayHours(IReadOnlyCollection<OpeningDay>? hours)
    {
        if (hours is not { Count: > 0 }) return (8, 18);
        static double HourOf(string t) =>
            int.Parse(t[..2], CultureInfo.InvariantCulture) +
            int.Parse(t[3..5], CultureInfo.InvariantCulture) / 60.0;
        // Rounded outward to whole hours: an 08:30 open starts the grid at 8, and an 18:30 close
        // ends it at 19.
        return ((int)Math.Floor(hours.Min(h => HourOf(h.Open))), (int)Math.Ceiling(hours.Max(h => HourOf(h.Close))));
    }

    /// <summary>The planner's grid: every working day plus any with an appointment.</summary>
    public static List<DateTime> ShownDays(
        DateTime week, IEnumerable<Appointment> items, HashSet<int> working)
    {
        // Materialized once, because it is scanned for each of the seven days.
        var all = items.ToList();
        return Enumerable.Range(0, 7).Select(i => week.AddDays(i))
            .Where(d => working.Contains(IsoDay(d)) || all.Any(a =>
            {
                var span = a.Span();
                // Overlap with the half-open day [d, d+1): an appointment ending exactly at
                // midnight does not bring in the next day.
                return span is { } v && v.From < d.AddDays(1) && v.To > d;
            }))
            .ToList();
    }

    /// <summary>
    /// The plan as prose ("Lun a vie 8:00 a 18:30, sáb 9:00 a 13:00"), consecutive equal days merged.
    /// </summary>
    public static string HoursText(IEnumerable<OpeningDay> days)
    {
        string[] names = ["lun", "mar", "mié", "jue", "vie", "sáb", "dom"];
        var groups = new List<(int first, int last, string open, string close)>();
        foreach (var d in days.OrderBy(x => x.Day))
        {
            // Only consecutive day numbers with identical times merge. Sunday (7) never joins
            // Monday (1), and a repeated day starts its own group.
            if (groups.Count > 0 && groups[^1].last == d.Day - 1
                && groups[^1].open == d.Open && groups[^1].close == d.Close)
                groups[^1] = (groups[^1].first, d.Day, d.Open, d.Close);
            else groups.Add((d.Day, d.Day, d.Open, d.Close));
        }
        var text = string.Join(", ", groups.Select(g =>
        {
            // Two days join with "y", three or more with "a": "lun a vie", "sáb y dom".
            var name = g.first == g.last ? names[g.first - 1]
                : g.last == g.first + 1 ? names[g.first - 1] + " y " + names[g.last - 1]
                : names[g.first - 1] + " a " + names[g.last - 1];
            return $"{name} {ShortTime(g.open)} a {ShortTime(g.close)}";
        }));
        // Only the first character is uppercased; no days gives "".
        return text.Length > 0 ? char.ToUpperInvariant(text[0]) + text[1..] : text;
    }

    /// <summary>
    /// The point in any google.*/g.page/maps.app.goo.gl link, without fetching it: the place's !3d/!4d
    /// pair if there is one, else the @ viewport center, else a q/ll/query/destination parameter; null
    /// on a link with none or out of range.
    /// </summary>
    public static (double lat, double lng)? MapsCoords(string url)
    {
        // Precedence: the place's !3d/!4d pair, then the @ viewport, then a query parameter.
        var exact = Regex.Match(url, @"!3d(-?\d+(?:\.\d+)?)!4d(-?\d+(?:\.\d+)?)");
        var loose = exact.Success ? exact
            : Regex.Match(url, @"@(-?\d+(?:\.\d+)?),(-?\d+(?:\.\d+)?)");
        var q = loose.Success ? loose
            : Regex.Match(url, @"[?&](?:q|ll|query|destination)=(-?\d+(?:\.\d+)?)(?:,|%2C)\s*(-?\d+(?:\.\d+)?)",
                RegexOptions.IgnoreCase);
        if (!q.Success) return null;
        // Invariant culture, so "." is always the decimal point.
        var lat = double.Parse(q.Groups[1].Value, CultureInfo.InvariantCulture);
        var lng = double.Parse(q.Groups[2].Value, CultureInfo.InvariantCulture);
        return Math.Abs(lat) <= 90 && Math.Abs(lng) <= 180 ? (lat, lng) : null;
    }

    /// <summary>Whether a URL is one MapsCoords can read a point from.</summary>
    public static bool IsMapsUrl(string url) =>
        Regex.IsMatch(url.Trim(),
            @"^https://([a-z0-9-]+\.)*(google\.[a-z.]+|goo\.gl|maps\.app\.goo\.gl)/", RegexOptions.IgnoreCase);

    /// <summary>
    /// A Uruguayan identity number (7–8 digits with its check digit) as digits-dash-check; a valid
    /// 12-digit RUT as its digits; any other document passes through trimmed.
    /// </summary>
    public static string FormatDocument(string raw)
    {
        var value = (raw ?? "").Trim();
        // Input with letters or other symbols passes through untouched.
        if (!Regex.IsMatch(value, @"^[\d.\s-]+$")) return value;
        var d = Regex.Replace(value, @"\D", "");
        // Twelve digits are read as a RUT. One that fails its check comes back as typed, not
        // reduced to digits.
        if (d.Length == 12) return RutIsValid(d) ? d : value;
        if (d.Length < 7 || d.Length > 8) return value;
        // The body is everything but the last digit, left-padded to seven so a 6-digit body lines
        // up with the seven weights.
        var body = d[..^1].PadLeft(7, '0');
        var s = 0;
        for (var i = 0; i < 7; i++) s += ("2987634"[i] - '0') * (body[i] - '0');
        // A sum ending in 0 gives 10, which the % 10 below turns into 0.
        var check = 10 - s % 10;
        if (check % 10 != d[^1] - '0') return value;
        // The dash goes before the last digit, and the body keeps its own length, unpadded.
        return $"{d[..^1]}-{d[^1]}";
    }

    /// <summary>
    /// Whether a 12-digit RUT's last digit is the mod-11 check of the first eleven,
    /// weights 4 3 2 9 8 7 6 5 4 3 2.
    /// </summary>
    private static bool RutIsValid(string rut)
    {
        var sum = 0;
        for (var i = 0; i < 11; i++) sum += ("43298765432"[i] - '0') * (rut[i] - '0');
        var r = 11 - sum % 11;
        // A remainder that gives 10 maps to -1, which no digit equals, so such a body never
        // validates.
        var digit = r == 11 ? 0 : r == 10 ? -1 : r;
        return digit == rut[11] - '0';
    }

    /// <summary>
    /// The digits in `raw` as an E.164 number: a "+" number keeps its country code, anything else
    /// is Uruguayan (a leading 0 dropped, +598 added).
    /// </summary>
    public static string E164Phone(string raw)
    {
        // Spaces, dashes, parentheses and dots go first, so a "+" behind them is still seen.
        var compact = Regex.Replace(raw, @"[\s\-().]", "");
        if (compact.StartsWith('+'))
            return "+" + Regex.Replace(compact, @"\D", "");
        // Every other non-digit is dropped: "099 123 456" becomes "+59899123456". An input with no
        // digits yields "+598".
        var body = Regex.Replace(compact, @"\D", "");
        if (body.StartsWith('0')) body = body[1..];
        return "+598" + body;
    }

    /// <summary>Uruguayan E.164 → 099 999 999 / 2600 0000; anything else comes back unchanged.</summary>
    public static string FormatPhone(string e164)
    {
        if (string.IsNullOrEmpty(e164)) return "";
        if (!e164.StartsWith("+598")) return e164;
        var d = e164[4..];
        // Exactly eight national digits are required, or the value comes back unchanged.
        if (!Regex.IsMatch(d, @"^\d{8}$")) return e164;
        // A number starting with 9 gets its leading 0 back: "+59899123456" becomes "099 123 456".
        if (d[0] == '9')
        {
            var n = "0" + d;
            return $"{n[..3]} {n[3..6]} {n[6..]}";
        }
        switch (d[0])
        {
            // Numbers starting with 2 or 4 split 4+4: "+59826000000" becomes "2600 0000".
            case '2':
            case '4':
                return d[..4] + " " + d[4..];
            default:
                return e164;
        }
    }

    /// <summary>
    /// The plate reading as display groups: ABC 1234, AB 123 CD, ABC 123; the MERCOSUR ABC1D23 as one
    /// group; an unrecognized plate comes back as one group, uppercased and trimmed.
    /// </summary>
    public static string[] PlateGroups(string raw)
    {
        // Case, spaces and dashes are ignored for matching: "abc-1234" gives ["ABC", "1234"].
        var compact = Regex.Replace(raw.ToUpperInvariant(), @"[\s-]+", "");
        var match = Regex.Match(compact, @"^([A-Z]{3})(\d{4})$");
        if (match.Success) return [match.Groups[1].Value, match.Groups[2].Value];
        match = Regex.Match(compact, @"^([A-Z]{2})(\d{3})([A-Z]{2})$");
        if (match.Success) return [match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value];
        if (Regex.IsMatch(compact, @"^[A-Z]{3}\d[A-Z]\d{2}$")) return [compact];
        match = Regex.Match(compact, @"^([A-Z]{3})(\d{3})$");
        if (match.Success) return [match.Groups[1].Value, match.Groups[2].Value];
        // The fallback keeps internal spaces, because it uses the raw input rather than the
        // compacted one.
        return [raw.ToUpperInvariant().Trim()];
    }

    /// <summary>PlateGroups's display form: space-separated.</summary>
    public static string PlateText(string raw) => string.Join(" ", PlateGroups(raw));

    /// <summary>
    /// The catalog make a brand string names, or the string itself trimmed; KNOWN ALIASES only
    /// (VW/Volks → Volkswagen, Chevy → Chevrolet, Mercedes/MB → Mercedes-Benz, Great Wall → GWM,
    /// Alfa → Alfa Romeo).
    /// </summary>
    public static string MakeName(string raw)
    {
        // Accents are dropped and each run of non-alphanumerics becomes one space, so
        // "Mercedes-Benz" and "mercedes benz" hit the same key.
        var key = Regex.Replace(StripAccents(raw).ToUpperInvariant(), @"[^A-Z0-9]+", " ").Trim();
        // An unknown make keeps its own casing, only trimmed.
        return MakeAliases.TryGetValue(key, out var alias) ? alias : raw.Trim();
    }

    /// <summary>The picker's "{make} {model} {year}": the make's catalog name, free text as typed.</summary>
    public static string VehicleName(IVehicleLike v)
    {
        var brand = string.IsNullOrWhiteSpace(v.Brand) ? null : MakeName(v.Brand);
        return string.Join(" ", new[] { brand, v.Model, v.Year?.ToString(CultureInfo.InvariantCulture) }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>The short form for places without room: name and plate.</summary>
    public static string VehicleLine(IVehicleLike v) =>
        string.Join(", ", new[] { VehicleName(v), v.Plate }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Strips combining diacritics (NFD + drop the marks) before comparing: "Citroën" == "CITROEN".
    /// </summary>
    public static string StripAccents(string s)
    {
        var decomposed = s.Normalize(System.Text.NormalizationForm.FormD);
        var kept = new System.Text.StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                kept.Append(ch);
        // Recomposed, so the characters that remain come back in composed form.
        return kept.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    /// <summary>Lowercase, accents stripped, whitespace runs removed: one key form for picker membership checks.</summary>
    public static string Fold(string? s) =>
        s == null ? "" : Regex.Replace(StripAccents(s).ToLowerInvariant(), @"\s+", "");

    /// <summary>A capture's grid/screen thumb, derived from its path: photos are .jpg, videos .mp4.</summary>
    public static string ThumbOf(string path)
    {
        // Case-sensitive: "a.JPG" is returned as is and gets no thumb name.
        if (!path.EndsWith(".jpg", StringComparison.Ordinal)) return path;
        return path[..^4] + "_thumb.jpg";
    }

    /// <summary>A video's poster frame, derived from its .mp4 path.</summary>
    public static string PosterOf(string path)
    {
        if (!path.EndsWith(".mp4", StringComparison.Ordinal)) return path;
        return path[..^4] + "_poster.jpg";
    }

    /// <summary>The picture a capture shows where there's room: a video's poster, a photo's thumb, none for audio.</summary>
    public static string? PreviewOf(WorkPhoto p) => p.Media switch
    {
        "video" => PosterOf(p.Path),
        "audio" => null,
        _ => ThumbOf(p.Path)
    };

    /// <summary>The files a capture has (deletion removes all): a photo and its thumb, a video and its poster, an audio alone.</summary>
    public static IEnumerable<string> FilesOf(WorkPhoto p) => p.Media switch
    {
        "video" => [p.Path, PosterOf(p.Path)],
        "audio" => [p.Path],
        _ => [p.Path, ThumbOf(p.Path)]
    };

    /// <summary>The reel's caption: elapsed time, ms rounded to seconds ("0:37", "2:05").</summary>
    public static string Duration(long ms)
    {
        // Math.Round sends a midpoint to the even neighbour: 2500 ms gives 2 s and 3500 ms gives 4
        // s. 125000 ms gives "2:05".
        var t = (long)Math.Round(ms / 1000.0);
        return $"{t / 60}:{t % 60:00}";
    }

    /// <summary>
    /// Steps in place order with their photos oldest-first; null is the recent burst, and a step with
    /// nothing is left out; a capture with a step not on this area's list falls under the burst too,
    /// nothing hidden.
    /// </summary>
    public static List<CaptureGroup> GroupCaptures(string area, IEnumerable<WorkPhoto> photos)
    {
        var all = photos.ToList();
        // Any other area has no steps, so everything lands in the null burst group.
        var steps = (area == "body" ? BodySteps : area == "mechanical" ? MechanicalSteps : [])
            .Select(s => (string?)s).Append(null).ToList();
        var known = new HashSet<string>(steps);
        var groups = new List<CaptureGroup>();
        foreach (var step in steps)
        {
            var list = all
                .Where(p => step == null ? (p.Step == null || !known.Contains(p.Step)) : p.Step == step)
                .OrderBy(p => p.Detail).ThenBy(p => p.CreatedAt)
                .ToList();
            if (list.Count > 0) groups.Add(new CaptureGroup(step, list));
        }
        return groups;
    }

    /// <summary>
    /// Vehicles reduced from visits: grouped by the visit's client-vehicle link, else the vehicle id;
    /// each with its visits newest first and the latest visit's client; most recently seen first.
    /// </summary>
    public static List<HistoryVehicle> GroupVisits(IEnumerable<Appointment> items)
    {
        var map = new Dictionary<string, HistoryVehicle>();
        foreach (var a in items)
        {
            // Visits without a nested vehicle are left out of the history.
            if (a.Vehicle == null) continue;
            var key = a.ClientVehicleId ?? a.Vehicle.Id;
            if (!map.TryGetValue(key, out var g))
                map[key] = g = new HistoryVehicle { Key = key, Vehicle = a.Vehicle };
            g.Visits.Add(a);
        }
        foreach (var g in map.Values)
        {
            // Descending by start. Nullable.Compare puts null below any value, so unscheduled
            // visits go last.
            g.Visits.Sort((x, y) => Nullable.Compare(y.StartsAt, x.StartsAt));
            g.Client = g.Visits[0].Client;
            g.Last = g.Visits[0].StartsAt;
        }
        return map.Values
            .OrderByDescending(g => g.Last ?? DateTimeOffset.MinValue)
            .ToList();
    }

    /// <summary>
    /// One history row against the searchbox: plate, make, model, year, owner and phone joined and
    /// folded (Fold), the folded query a substring of them.
    /// </summary>
    public static bool HistoryMatches(HistoryVehicle g, string query)
    {
        var need = Fold(query);
        // An empty or all-space query matches everything.
        if (need.Length == 0) return true;
        var parts = new[]
        {
            g.Vehicle.Plate, g.Vehicle.Brand, g.Vehicle.Model, g.Vehicle.Year?.ToString(),
            g.Client?.Name, g.Client?.Phone
        };
        // Fields are joined with spaces and Fold then drops all whitespace. So "abc1234" finds
        // "ABC 1234", and a query may run across fields, as "corolla2015" does.
        return Fold(string.Join(" ", parts.Where(s => !string.IsNullOrEmpty(s))))
            .Contains(need, StringComparison.Ordinal);
    }

    /// <summary>
    /// Shop-pane search: plate, make, model, year, client name and phone, and the job title, joined
    /// and folded (Fold), the folded query a substring of them.
    /// </summary>
    public static bool InShopMatches(Appointment a, string query)
    {
        var need = Fold(query);
        if (need.Length == 0) return true;
        var parts = new[]
        {
            a.Vehicle?.Plate, a.Vehicle?.Brand, a.Vehicle?.Model, a.Vehicle?.Year?.ToString(),
            a.Client?.Name, a.Client?.Phone, a.Title
        };
        return Fold(string.Join(" ", parts.Where(s => !string.IsNullOrEmpty(s))))
            .Contains(need, StringComparison.Ordinal);
    }

    /// <summary>One clients-pane row against the search box: name, document, phone, email, any vehicle's plate, make, model, Fold.</summary>
    public static bool ClientMatches(ShopClient c, string query)
    {
        var need = Fold(query);
        if (need.Length == 0) return true;
        var parts = new List<string> { c.Name, c.Document, c.Phone, c.Email };
        foreach (var v in c.Vehicles)
        {
            parts.Add(v.Plate);
            parts.Add(v.Brand);
            parts.Add(v.Model);
        }
        return Fold(string.Join(" ", parts.Where(s => !string.IsNullOrEmpty(s))))
            .Contains(need, StringComparison.Ordinal);
    }

    /// <summary>
    /// What a shop serves: the official brands if set; else its served brands or its single brand
    /// (just its brand when all-brand); a general workshop lists none; all-brand when flagged or when
    /// the list is empty.
    /// </summary>
    public static (List<string> brands, bool all) BrandsOf(Shop s)
    {
        // A non-null official list wins even when empty, and AllBrands is returned as stored.
        if (s.OfficialBrands != null)
            return (s.OfficialBrands.ToList(), s.AllBrands);
        List<string> list;
        if (!s.AllBrands)
            list = (s.ServedBrands ?? (s.Brand != null ? [s.Brand] : [])).ToList();
        else
            list = s.Brand != null ? [s.Brand] : [];
        // A general workshop lists no brands and is therefore reported as serving all.
        var brands = s.Kind == "general_workshop" ? new List<string>() : list;
        return (brands, s.AllBrands || brands.Count == 0);
    }

    /// <summary>"#RRGGBB" or the same without the "#", lowercased; anything else null.</summary>
    public static string? HexOf(string raw)
    {
        var hex = raw.Trim().ToLowerInvariant();
        // A bare six-digit hex gets its "#"; the short "#abc" form is rejected.
        if (Regex.IsMatch(hex, "^[0-9a-f]{6}$")) hex = "#" + hex;
        return HexColor.IsMatch(hex) ? hex : null;
    }

    /// <summary>
    /// ShopDraft.Of orders a shop's services by this list.
    /// </summary>
    public static readonly string[] WorkshopServices =
    [
        "mechanical", "bodywork", "electrical", "fabrication", "car_wash", "upholstery", "car_audio",
        "air_conditioning", "exhaust", "tires"
    ];

    public static readonly string[] BodyTypes =
    [
        "sedan", "hatchback", "sports", "suv", "wagon", "convertible", "pickup", "truck", "semi", "utv", "van",
        "motorcycle", "scooter", "dirtbike", "bicycle", "other"
    ];

    public static readonly string[] Departments =
    [
        "Artigas", "Canelones", "Cerro Largo", "Colonia", "Durazno", "Flores", "Florida", "Lavalleja",
        "Maldonado", "Montevideo", "Paysandú", "Río Negro", "Rivera", "Rocha", "Salto", "San José", "Soriano",
        "Tacuarembó", "Treinta y Tres"
    ];

    private static readonly Dictionary<string, string> MakeAliases = new()
    {
        ["VW"] = "Volkswagen", ["VOLKS"] = "Volkswagen", ["CHEVY"] = "Chevrolet", ["MERCEDES"] = "Mercedes-Benz",
        ["MERCEDES BENZ"] = "Mercedes-Benz", ["MB"] = "Mercedes-Benz", ["GREAT WALL"] = "GWM", ["ALFA"] = "Alfa Romeo"
    };

    /// <summary>
    /// GroupCaptures shows the groups in this order.
    /// </summary>
    public static readonly string[] BodySteps = ["front", "right", "rear", "left", "top"];
    public static readonly string[] MechanicalSteps = ["engine", "front_axle", "brakes", "suspension", "interior", "other"];

    /// <summary>
    /// Lowercase only; HexOf lowercases before matching.
    /// </summary>
    private static readonly Regex HexColor = new("^#[0-9a-f]{6}$");

    /// <summary>"08:00" → "8:00": a time without its leading zero.</summary>
    internal static string ShortTime(string t) => Regex.Replace(t, @"^0(\d)", "$1");
}
