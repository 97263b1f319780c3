/*
 * Covers Rules, the pure helpers behind the calendar, contact data, vehicles, captured media and
 * searches. Calendar cases fix a Monday as Mon and build every day and time as an offset from it.
 * Weekdays builds a Monday to Friday plan, which is also what a null plan is expected to mean. No
 * backend or clock is involved, so each assertion is an input and its expected output.
 */
namespace TeltaLix.Talleres.Core.Tests;

public class RulesTests
{
    // Monday 7 December 2026.
    static readonly DateTime Mon = new(2026, 12, 7);

    /// <summary>
    /// Days 1 to 5 are Monday to Friday, as the no-plan case confirms; open and close are HH:mm
    /// text.
    /// </summary>
    static List<OpeningDay> Weekdays(string open = "08:00", string close = "18:00") =>
        Enumerable.Range(1, 5).Select(d => new OpeningDay { Day = d, Open = open, Close = close }).ToList();

    [Fact]
    public void WorkingDaysFollowThePlanOrMondayToFriday()
    {
        Assert.Equal(new HashSet<int> { 1, 2, 3, 4, 5 }, Rules.WorkingDays(null));
        // An explicit plan replaces the default entirely, so a plan with only day 6 yields that
        // day alone.
        Assert.Equal(new HashSet<int> { 6 }, Rules.WorkingDays([new OpeningDay { Day = 6 }]));
    }

    [Fact]
    public void NextWorkingDaysSkipTheWeekend()
    {
        // Starting Thursday at 15:00, from keeps only the date; the plan argument is null here, so
        // the default weekdays apply.
        var (from, to) = Rules.NextWorkingDays(null!, 5, Mon.AddDays(3).AddHours(15));
        Assert.Equal(Mon.AddDays(3), from);
        Assert.Equal(Mon.AddDays(10), to);   // Thu, Fri, Mon, Tue, Wed; "to" is the day after
    }

    [Fact]
    public void OpeningSlotIsTheSpanThatHoldsOrFollowsTheTime()
    {
        // inside the day: that day's opening
        Assert.Equal((Mon.AddDays(3).AddHours(8), Mon.AddDays(3).AddHours(18)),
            Rules.OpeningSlot(Weekdays(), Mon.AddDays(3).AddHours(10)));
        // after closing on Friday: Monday
        Assert.Equal((Mon.AddDays(7).AddHours(8), Mon.AddDays(7).AddHours(18)),
            Rules.OpeningSlot(Weekdays(), Mon.AddDays(4).AddHours(19)));
        // no plan: 08-18 on weekdays
        Assert.Equal((Mon.AddDays(7).AddHours(8), Mon.AddDays(7).AddHours(18)),
            Rules.OpeningSlot(null, Mon.AddDays(5).AddHours(10)));
        // a plan that never opens: the current hour
        var never = new List<OpeningDay> { new() { Day = 8 } };
        // No opening ever matches, so the slot falls back to the whole hour holding the time:
        // 10:37 gives 10:00 to 11:00.
        Assert.Equal((Mon.AddHours(10), Mon.AddHours(11)), Rules.OpeningSlot(never, Mon.AddHours(10).AddMinutes(37)));
    }

    [Fact]
    public void IdleExpiresAfterFiveMissedWorkingDaysOrTenDays()
    {
        // With a weekday plan, the following Monday is still within the limit and the next day is
        // past it. With no plan the test expects a limit in calendar days: ten allowed, the
        // eleventh expired.
        Assert.False(Rules.IdleExpired(Weekdays(), Mon, Mon.AddDays(7)));
        Assert.True(Rules.IdleExpired(Weekdays(), Mon, Mon.AddDays(8)));
        Assert.False(Rules.IdleExpired(null, Mon, Mon.AddDays(10)));
        Assert.True(Rules.IdleExpired(null, Mon, Mon.AddDays(11)));
    }

    [Fact]
    public void DayHoursSpanEarliestOpenToLatestClose()
    {
        // Bounds round outward to whole hours: the earliest open 07:45 gives 7 and the latest
        // close 18:15 gives 19.
        Assert.Equal((8, 18), Rules.DayHours(null));
        Assert.Equal((7, 19), Rules.DayHours([
            new OpeningDay { Day = 1, Open = "08:30", Close = "12:00" },
            new OpeningDay { Day = 2, Open = "07:45", Close = "18:15" }]));
    }

    [Fact]
    public void ShownDaysAddADayWithAnAppointment()
    {
        var saturday = new Appointment { StartsAt = Mon.AddDays(5).AddHours(10), EndsAt = Mon.AddDays(5).AddHours(11) };
        // With no visits only the five working days show; a Saturday visit appends Saturday at the
        // end.
        Assert.Equal(5, Rules.ShownDays(Mon, [], Rules.WorkingDays(null)).Count);
        var days = Rules.ShownDays(Mon, [saturday], Rules.WorkingDays(null));
        Assert.Equal(6, days.Count);
        Assert.Equal(Mon.AddDays(5), days[^1]);
    }

    [Fact]
    public void HoursTextMergesConsecutiveEqualDays()
    {
        var plan = Weekdays();
        plan.Add(new OpeningDay { Day = 6, Open = "09:00", Close = "13:00" });
        // Consecutive days with equal hours join as a range, two such days join with y, and a gap
        // starts a new group; hours drop their leading zero.
        Assert.Equal("Lun a vie 8:00 a 18:00, sáb 9:00 a 13:00", Rules.HoursText(plan));
        Assert.Equal("Lun y mar 8:00 a 18:00, jue 8:00 a 18:00",
            Rules.HoursText(Weekdays().Where(d => d.Day is 1 or 2 or 4)));
    }

    [Fact]
    public void MapsCoordsReadThePlaceThenTheViewThenTheQuery()
    {
        // In a place link the !3d and !4d values win over the @ view; a view link uses @, and a
        // query uses q with an encoded comma. A latitude beyond 90 or a link without coordinates
        // gives null.
        Assert.Equal((-34.8812, -56.1671), Rules.MapsCoords(
            "https://www.google.com/maps/place/Taller/@-34.90,-56.16,17z/data=!3d-34.8812!4d-56.1671"));
        Assert.Equal((-34.9011, -56.1645), Rules.MapsCoords("https://www.google.com/maps/@-34.9011,-56.1645,15z"));
        Assert.Equal((-34.9, -56.2), Rules.MapsCoords("https://maps.google.com/?q=-34.9%2C-56.2"));
        Assert.Null(Rules.MapsCoords("https://www.google.com/maps/@95.0,10.0,15z"));
        Assert.Null(Rules.MapsCoords("https://example.com/place"));

        // Maps links must be https on a Google host and are trimmed first; a host that merely
        // contains the name before .com is refused.
        Assert.True(Rules.IsMapsUrl("https://maps.app.goo.gl/x8Kp2Rr4dGm7TqVn9"));
        Assert.True(Rules.IsMapsUrl(" https://www.google.com.uy/maps/place/x "));
        Assert.False(Rules.IsMapsUrl("http://www.google.com/maps"));
        Assert.False(Rules.IsMapsUrl("https://evilgoogle.com/maps"));
    }

    [Fact]
    public void DocumentsAreCheckedAndFormatted()
    {
        // Valid documents lose dots and spaces but keep the dash before the check digit. A
        // twelve-digit number that passes its check loses every separator, and an invalid one
        // comes back as typed.
        Assert.Equal("1234567-2", Rules.FormatDocument(" 1.234.567-2 "));
        Assert.Equal("123456-1", Rules.FormatDocument("123.456-1"));
        Assert.Equal("1.234.567-3", Rules.FormatDocument("1.234.567-3"));   // wrong check digit
        Assert.Equal("217845560015", Rules.FormatDocument("21.784556.001-5"));
        Assert.Equal("217845560018", Rules.FormatDocument("217845560018"));   // wrong RUT check
        // Text that is not a recognised number is only trimmed.
        Assert.Equal("AB123456", Rules.FormatDocument(" AB123456"));
    }

    [Fact]
    public void PhonesBecomeE164AndDisplayInUruguayanGroups()
    {
        // Local numbers drop the leading 0 and gain +598, so 099 123 456 becomes +59899123456; a
        // number with its own + keeps its country code, losing spaces, dashes and brackets.
        Assert.Equal("+59899123456", Rules.E164Phone("099 123 456"));
        Assert.Equal("+59823091234", Rules.E164Phone("2309-1234"));
        Assert.Equal("+541143210000", Rules.E164Phone("+54 (11) 4321-0000"));
        // Only the two shown +598 shapes regroup, nine digits with the 0 restored as 3-3-3 and
        // eight digits as 4-4. Other +598 numbers and foreign numbers stay in E.164, and empty
        // stays empty.
        Assert.Equal("099 123 456", Rules.FormatPhone("+59899123456"));
        Assert.Equal("2309 1234", Rules.FormatPhone("+59823091234"));
        Assert.Equal("+59851234567", Rules.FormatPhone("+59851234567"));
        Assert.Equal("+541143210000", Rules.FormatPhone("+541143210000"));
        Assert.Equal("", Rules.FormatPhone(""));
    }

    [Fact]
    public void PlatesSplitByShape()
    {
        // Recognised shapes split into their letter and digit groups, uppercased; anything else is
        // uppercased and joined without separators.
        Assert.Equal(["SBC", "1234"], Rules.PlateGroups("sbc1234"));
        Assert.Equal(["AB", "123", "CD"], Rules.PlateGroups("ab 123-cd"));
        Assert.Equal(["ABC1D23"], Rules.PlateGroups("ABC 1D23"));
        Assert.Equal(["ABC", "123"], Rules.PlateGroups("abc-123"));
        Assert.Equal(["X9"], Rules.PlateGroups(" x9 "));
        Assert.Equal("SBC 1234", Rules.PlateText("SBC1234"));
    }

    [Fact]
    public void MakesAndVehicleNames()
    {
        // Aliases and spaced or hyphenated variants map to one make name; accents survive and
        // padding is trimmed.
        Assert.Equal("Volkswagen", Rules.MakeName("vw"));
        Assert.Equal("Mercedes-Benz", Rules.MakeName("Mercedes Benz"));
        Assert.Equal("GWM", Rules.MakeName("great-wall"));
        Assert.Equal("Citroën", Rules.MakeName(" Citroën "));
        var v = new VehicleRef { Plate = "SCD 4821", Brand = "chevy", Model = "Onix", Year = 2021 };
        // VehicleName joins make, model and year; VehicleLine appends the plate after a comma, or
        // shows only the plate when nothing else is known.
        Assert.Equal("Chevrolet Onix 2021", Rules.VehicleName(v));
        Assert.Equal("Chevrolet Onix 2021, SCD 4821", Rules.VehicleLine(v));
        Assert.Equal("SCD 4821", Rules.VehicleLine(new VehicleRef { Plate = "SCD 4821" }));
    }

    [Fact]
    public void CaptureFilesFollowTheirMedia()
    {
        // Only .jpg paths get _thumb before the extension, and other paths come back unchanged.
        // Videos preview through _poster.jpg and audio has no preview, so FilesOf lists one or two
        // stored files per capture.
        Assert.Equal("s/a/p_thumb.jpg", Rules.ThumbOf("s/a/p.jpg"));
        Assert.Equal("s/a/p.mp4", Rules.ThumbOf("s/a/p.mp4"));
        Assert.Equal("s/a/p_poster.jpg", Rules.PosterOf("s/a/p.mp4"));
        Assert.Equal("s/a/p_poster.jpg", Rules.PreviewOf(new WorkPhoto { Path = "s/a/p.mp4", Media = "video" }));
        Assert.Equal("s/a/p_thumb.jpg", Rules.PreviewOf(new WorkPhoto { Path = "s/a/p.jpg" }));
        Assert.Null(Rules.PreviewOf(new WorkPhoto { Path = "s/a/p.m4a", Media = "audio" }));
        Assert.Equal(["s/a/p.mp4", "s/a/p_poster.jpg"], Rules.FilesOf(new WorkPhoto { Path = "s/a/p.mp4", Media = "video" }));
        Assert.Equal(["s/a/p.m4a"], Rules.FilesOf(new WorkPhoto { Path = "s/a/p.m4a", Media = "audio" }));
        Assert.Equal(["s/a/p.jpg", "s/a/p_thumb.jpg"], Rules.FilesOf(new WorkPhoto { Path = "s/a/p.jpg" }));
        // Durations are milliseconds shown as m:ss with seconds truncated: 37400 gives 0:37 and
        // 125000 gives 2:05.
        Assert.Equal("0:37", Rules.Duration(37400));
        Assert.Equal("2:05", Rules.Duration(125000));
    }

    [Fact]
    public void GroupCapturesKeepsStepOrderAndPutsTheRestInTheBurst()
    {
        var t = new DateTimeOffset(Mon);
        // Captures share a base time and differ by minutes, so CreatedAt decides their order.
        WorkPhoto P(string id, string? step, int minute, bool detail = false) =>
            new() { Id = id, Step = step, Detail = detail, CreatedAt = t.AddMinutes(minute) };
        var groups = Rules.GroupCaptures("body", [
            P("r-detail", "right", 1, true), P("r", "right", 2), P("f", "front", 3),
            P("loose", null, 5), P("engine", "engine", 4)]);
        // For the body area, steps follow the area's order, front before right, whatever the
        // capture times. engine is not one of those steps, so it joins the stepless capture in the
        // final null group.
        Assert.Equal(["front", "right", null], groups.Select(g => g.Step));
        // Within a step the wide shot comes before the detail, although the detail was captured
        // first.
        Assert.Equal(["r", "r-detail"], groups[1].Items.Select(p => p.Id));
        // The final group orders by CreatedAt: engine at minute 4 before loose at 5.
        Assert.Equal(["engine", "loose"], groups[2].Items.Select(p => p.Id));
        // an area without steps puts everything in the burst
        Assert.Single(Rules.GroupCaptures("", [P("x", "right", 1)]));
    }

    [Fact]
    public void GroupVisitsGroupsByVehicleNewestFirst()
    {
        // Visits are keyed by ClientVehicleId, falling back to the vehicle id when the link is
        // null.
        Appointment A(string id, string? link, string vehicle, int day, string client) => new()
        {
            Id = id, ClientVehicleId = link, StartsAt = new DateTimeOffset(Mon.AddDays(day)),
            Vehicle = new VehicleRef { Id = vehicle }, Client = new AppointmentClient { Name = client },
        };
        var groups = Rules.GroupVisits([
            A("old", "cv1", "v1", -30, "Ana"), A("other", null, "v9", -10, "Luis"),
            A("new", "cv1", "v1", -2, "Ana Sosa"), new Appointment { Id = "no-vehicle" }]);
        // The visit with no vehicle is left out; each group's client and Last come from its newest
        // visit.
        Assert.Equal(["cv1", "v9"], groups.Select(g => g.Key));
        Assert.Equal(["new", "old"], groups[0].Visits.Select(v => v.Id));
        Assert.Equal("Ana Sosa", groups[0].Client!.Name);
        Assert.Equal(new DateTimeOffset(Mon.AddDays(-2)), groups[0].Last);
    }

    [Fact]
    public void SearchesFoldAccentsAndSpaces()
    {
        var vehicle = new VehicleRef { Plate = "SBC 1234", Brand = "Volkswagen", Model = "Gol", Year = 2016 };
        var client = new AppointmentClient { Name = "Martín Pereira", Phone = "+59899123456" };
        var history = new HistoryVehicle { Vehicle = vehicle, Client = client };
        // Matching folds accents, case and spaces, so an unaccented lowercase query finds an
        // accented name and sbc1234 finds the spaced plate. A blank query matches, and a word
        // absent from vehicle and client fails here but matches the in-shop visit's title.
        Assert.True(Rules.HistoryMatches(history, "martin"));
        Assert.True(Rules.HistoryMatches(history, "sbc1234"));
        Assert.True(Rules.HistoryMatches(history, "  "));
        Assert.False(Rules.HistoryMatches(history, "embrague"));

        var visit = new Appointment { Vehicle = vehicle, Client = client, Title = "Cambio de embrague" };
        Assert.True(Rules.InShopMatches(visit, "EMBRAGUE"));
        Assert.False(Rules.InShopMatches(visit, "frenos"));

        var shopClient = new ShopClient { Name = "Lucía", Document = "3987221-0",
            Vehicles = [new ShopVehicle { Plate = "SCD 4821", Brand = "Chevrolet" }] };
        // Client search covers the client's own fields and each vehicle's plate and make.
        Assert.True(Rules.ClientMatches(shopClient, "scd 4821"));
        Assert.True(Rules.ClientMatches(shopClient, "lucia"));
        Assert.False(Rules.ClientMatches(shopClient, "fiat"));
    }

    [Fact]
    public void BrandsOfEachKindOfShop()
    {
        // Official brands win over Brand, served brands come next, and then Brand alone. AllBrands
        // keeps Brand while reporting all, and a general workshop or an empty shop returns no list
        // with all set.
        Assert.Equal(("VW", false), Norm(Rules.BrandsOf(new Shop { OfficialBrands = ["VW"], Brand = "Kia" })));
        Assert.Equal(("Fiat,Ford", false), Norm(Rules.BrandsOf(new Shop { ServedBrands = ["Fiat", "Ford"] })));
        Assert.Equal(("Kia", false), Norm(Rules.BrandsOf(new Shop { Brand = "Kia" })));
        Assert.Equal(("Kia", true), Norm(Rules.BrandsOf(new Shop { Brand = "Kia", AllBrands = true, ServedBrands = ["Fiat"] })));
        Assert.Equal(("", true), Norm(Rules.BrandsOf(new Shop { Brand = "Kia", Kind = "general_workshop" })));
        Assert.Equal(("", true), Norm(Rules.BrandsOf(new Shop())));

        // Flattens the list, since a tuple holding a List compares it by reference.
        static (string, bool) Norm((List<string> brands, bool all) r) => (string.Join(",", r.brands), r.all);
    }

    [Fact]
    public void HexOfAcceptsSixDigitsWithOrWithoutTheHash()
    {
        // Six hex digits, with or without #, come back trimmed and lowercased with #; three-digit
        // forms and names give null.
        Assert.Equal("#0b5cad", Rules.HexOf(" #0B5CAD "));
        Assert.Equal("#0b5cad", Rules.HexOf("0b5cad"));
        Assert.Null(Rules.HexOf("#fff"));
        Assert.Null(Rules.HexOf("blue"));
    }

    [Fact]
    public void WorkTitleAndDescriptionRoundTrip()
    {
        // The title joins the trimmed work and description with a comma. WorkDescription strips
        // that work prefix back off, giving empty text when only the work remains and the whole
        // title when the title starts differently.
        var title = Rules.WorkTitle("cambio de aceite ", " 8 L 5W30");
        Assert.Equal("cambio de aceite, 8 L 5W30", title);
        Assert.Equal("8 L 5W30", Rules.WorkDescription(title, "cambio de aceite"));
        Assert.Equal("", Rules.WorkDescription("cambio de aceite", "cambio de aceite"));
        Assert.Equal("otro trabajo", Rules.WorkDescription("otro trabajo", "cambio de aceite"));
        Assert.Equal("solo texto", Rules.WorkDescription(Rules.WorkTitle("", "solo texto"), ""));
    }
}
