/*
 * Keeps a whole workshop backend in memory: one shop, its clients and vehicles, appointments, work
 * logs, media entries and file bytes. The constructor seeds all of it, and the other methods
 * change it in place. The session is a single flag that the sign-in methods set and SignOut
 * clears. Most async methods first await a fixed 150 ms delay, then read or write the lists, and
 * most ignore the shop ID they receive. Seed dates hang off the computed Now value, so the sample
 * week keeps its shape whatever day it runs. Work logs are tied to appointments through a side
 * dictionary that must gain an entry whenever a log is added.
 */
namespace TeltaLix.Talleres.Core;

/// <summary>Backend de muestra en memoria.</summary>
public sealed class DemoData : IWorkshopData, IWorkshopAuth
{
    /// <summary>
    /// Two days past Rules.WeekStart of today, at 12:00, so the value only moves when the date
    /// changes; the seed week and SetAppointmentStatus both read it.
    /// </summary>
    public static DateTime Now
    {
        get
        {
            var mon = Rules.WeekStart(DateTime.Today);
            return mon.AddDays(2).AddHours(12);
        }
    }

    /// <summary>
    /// The single shop that memberships and shop updates refer to; shopId arguments are not checked
    /// against its ID.
    /// </summary>
    private readonly Shop shop;
    private readonly List<ShopClient> clients = new();
    private readonly List<Appointment> appointments = new();
    private readonly List<WorkLog> workLogs = new();
    /// <summary>
    /// Media entries paired with their appointment ID; queries filter on that first item because
    /// WorkPhoto itself carries only its log ID.
    /// </summary>
    private readonly List<(string appt, WorkPhoto photo)> workPhotos = new();
    /// <summary>
    /// File bytes keyed by storage path; the seeded media entries have no bytes here, so WorkImage
    /// fails for their paths.
    /// </summary>
    private readonly Dictionary<string, byte[]> workFiles = new();
    /// <summary>
    /// Maps each work-log ID to its appointment ID; ListWork, ListWorkOf and the seed lookups index
    /// it directly, so a log added without an entry makes those queries throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, string> workLogAppointment = new();
    private readonly List<InsurerOption> insurers = new()
    {
        new() { Id = "bse", Brand = "BSE" },
        new() { Id = "sura", Brand = "Sura" },
        new() { Id = "mapfre", Brand = "Mapfre" },
        new() { Id = "porto", Brand = "Porto Seguro" },
        new() { Id = "sancristobal", Brand = "San Cristóbal" },
        new() { Id = "hdi", Brand = "HDI" },
    };
    // ---- SESIÓN ----
    private bool signedIn;

    /// <summary>
    /// Raised synchronously by SignOut, after the flag has been cleared.
    /// </summary>
    public event Action? SignedOut;

    public string? UserId => signedIn ? "demo-user" : null;
    public string? Email => signedIn ? "recepcion@workshop-demo.example" : null;

    /// <summary>
    /// Reports the current flag; nothing outlives this object.
    /// </summary>
    public Task<bool> Restore() => Task.FromResult(signedIn);

    public Task SendCode(string email) => Done();

    /// <summary>
    /// Accepts any email and code; after the delay the session counts as signed in.
    /// </summary>
    public async Task VerifyCode(string email, string code)
    {
        await Done();
        signedIn = true;
    }

    /// <summary>
    /// Credentials are not checked; any pair signs in.
    /// </summary>
    public async Task SignInWithPassword(string email, string password)
    {
        await Done();
        signedIn = true;
    }

    public Task SetPassword(string password)
    {
        // Rejects passwords under eight characters with a message key rather than text; longer
        // ones just wait the delay, and nothing is stored.
        if (password.Length < 8) throw new InvalidOperationException("workshop.password.short");
        return Done();
    }

    public Task SignOut()
    {
        // Clearing before raising the event means handlers already see UserId and Email as null.
        signedIn = false;
        SignedOut?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Passing false starts the demo signed out.
    /// </summary>
    public DemoData(bool signedIn = true)
    {
        this.signedIn = signedIn;
        // Hours are text times per numbered day; SaveHours later replaces the whole list.
        shop = new Shop
        {
            Id = "demo-shop",
            Name = "Taller Los Robles",
            Phones = new() { new Phone { E164 = "+59823091234", Type = "landline" } },
            Email = "contacto@workshop-demo.example",
            Address = "Av. Millán 3456",
            City = "Prado",
            Department = "Montevideo",
            Services = new() { "mechanical", "electrical", "air_conditioning", "tires" },
            Published = true,
            Kind = "official_service",
            Brand = "Volkswagen", OfficialBrands = new() { "Volkswagen" }, AllBrands = true,
            InsurerIds = new() { "bse", "sura" },
            AccentColor = "#0b5cad",
            OpeningHours = new()
            {
                new OpeningDay { Day = 1, Open = "08:00", Close = "18:00" },
                new OpeningDay { Day = 2, Open = "08:00", Close = "18:00" },
                new OpeningDay { Day = 3, Open = "08:00", Close = "18:00" },
                new OpeningDay { Day = 4, Open = "08:00", Close = "18:00" },
                new OpeningDay { Day = 5, Open = "08:00", Close = "18:00" },
                new OpeningDay { Day = 6, Open = "08:00", Close = "12:00" },
            },
            MapsUrl = "https://maps.app.goo.gl/x8Kp2Rr4dGm7TqVn9",
        };

        // Clientes con sus vehículos.
        var martin = C("Martín Pereira", "4.512.334-5", "+59899123456", "martin.pereira@mail.example",
            V("SBC 1234", "Volkswagen", "Gol", 2016, "bse", taxId: "903112"));
        // Each C call appends to clients and numbers the client from the current count, so the
        // first client is c1, this one c2 and the last c9; IDs follow call order, not the sorted
        // order below.
        var lucia = C("Lucía Fernández", "3.987.221-0", "+59894555121", null,
            V("SCD 4821", "Chevrolet", "Onix", 2021, "sura"));
        // Two vehicles here become c3-v1 and c3-v2 in C; appointments pick one by its index.
        var diego = C("Diego Rodríguez", "4.201.776-3", "+59898340912", "diego.rodriguez@mail.example",
            V("SAB 7310", "Toyota", "Hilux", 2019, "mapfre"),
            V("SAE 2234", "Fiat", "Fiorino", 2018));
        var ana = C("Ana Sosa", null, "+59891234870", null,
            V("SBD 9087", "Renault", "Sandero", 2017, "bse"));
        var silva = C("Transportes Silva", "217845560018", "+59829157788", "administracion@transport-demo.example",
            V("STP 4410", "Hyundai", "H-1", 2020, "porto"),
            V("STP 5512", "Mercedes-Benz", "Sprinter", 2022, "porto"));
        var valen = C("Valentina Gómez", "5.034.118-2", "+59899870034", "vale.gomez@mail.example",
            V("SDE 1180", "Peugeot", "208", 2023, "sura", "1120934"));
        // This must run before A copies VehicleId into this client's appointment below; it is also
        // the only vehicle that ClientShared answers for.
        valen.Vehicles[0].VehicleId = "app-vehicle-1";   // vinculado a la cuenta de la app
        var fede = C("Federico Martínez", null, "+59895411203", null,
            V("SAA 6402", "Suzuki", "Swift", 2015));
        var caro = C("Carolina Núñez", "4.776.002-9", "+59899002317", null,
            V("SBX 3001", "BYD", "Dolphin", 2024, "hdi"));
        var seba = C("Sebastián Castro", null, "+59892618450", "seba.castro@mail.example",
            V("SCF 7745", "Ford", "Ranger", 2020, "sancristobal"));
        // Sorting after every client exists keeps the IDs already assigned; ListClients and
        // CreateClient keep the list in name order from here on.
        clients.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));

        // Citas: esta semana, la que viene y el resto del mes (las que ya pasaron se ven en el historial).
        var mon = Rules.WeekStart(Now);
        // A takes the vehicle by index in the client's list; times are offsets from the week
        // start, e.g. AddHours(9) is 09:00 that day and AddDays(2).AddHours(17) is 17:00 two days
        // later.
        A(martin, 0, "Service de 60.000 km", mon.AddHours(9), mon.AddHours(13), "done");
        // Runs from 08:30 on the week start to 17:00 on Now's day; its in_shop status keeps it in
        // ListAppointments ranges that begin after its end.
        A(diego, 0, "Cambio de embrague", mon.AddHours(8.5), mon.AddDays(2).AddHours(17), "in_shop",
            "Trae el kit de embrague comprado por él.");
        A(silva, 1, "Chapa y pintura, puerta trasera", mon.AddDays(1).AddHours(10), mon.AddDays(3).AddHours(18),
            "in_shop");
        A(lucia, 0, "Alineación y balanceo", mon.AddDays(2).AddHours(9), mon.AddDays(2).AddHours(11), "done");
        A(ana, 0, "Frenos delanteros", mon.AddDays(2).AddHours(14), mon.AddDays(2).AddHours(16));
        A(valen, 0, "Service oficial", mon.AddDays(3).AddHours(8), mon.AddDays(4).AddHours(12));
        A(fede, 0, "Aire acondicionado", mon.AddDays(3).AddHours(10.5), mon.AddDays(3).AddHours(12.5));
        A(seba, 0, "Neumáticos", mon.AddDays(4).AddHours(9), mon.AddDays(4).AddHours(13));
        // The only seeded appointment in the following week, seven days after the week start.
        A(caro, 0, "Revisión eléctrica", mon.AddDays(7).AddHours(9), mon.AddDays(8).AddHours(17));

        // Etapas del trabajo de chapa en curso.
        var bodywork = appointments.First(a => a.Title.StartsWith("Chapa", StringComparison.Ordinal));
        // Local helper for the running bodywork job, found above by title prefix while it was the
        // only title starting that way; IDs are w plus the running count (w1, w2 here), and no
        // Area is set.
        void Bodywork(string name, string note, DateTime at)
        {
            var l = new WorkLog { Id = $"w{workLogs.Count + 1}", Kind = "progress", Name = name, Note = note,
                                  AppointmentId = bodywork.Id, CreatedAt = at };
            workLogs.Add(l); workLogAppointment[l.Id] = bodywork.Id;
        }
        Bodywork("Desarme", "Se desarmó la puerta trasera y el paragolpes; el golpe llegó al refuerzo.",
            mon.AddDays(1).AddHours(11));
        Bodywork("Esperando repuestos", "Refuerzo pedido al importador, llega el viernes.", mon.AddDays(2).AddHours(9.5));

        // Historial: trabajos de días pasados con sus fotos e informes.
        void Done(ShopClient c, int vehicle, string title, int daysAgo, int days)
            => A(c, vehicle, title, mon.AddDays(-daysAgo).AddHours(9), mon.AddDays(-daysAgo + days).AddHours(17), "done");
        // Done starts daysAgo days before the week start at 09:00 and ends days later at 17:00;
        // with days 0 this is a same-day job 120 days back, while the next call runs from 45 days
        // back to 17:00 on 44 days back.
        Done(martin, 0, "Service de 40.000 km", 120, 0);
        Done(martin, 0, "Cambio de correa de distribución", 45, 1);
        Done(diego, 0, "Cambio de pastillas y discos", 70, 1);
        Done(silva, 1, "Chapa y pintura, lateral derecho", 30, 4);
        Done(lucia, 0, "Service de 20.000 km", 90, 0);
        // Found by title prefix, so the seeded titles must differ in how they begin.
        var timing = appointments.First(a => a.Title.StartsWith("Cambio de correa", StringComparison.Ordinal));
        // Log dates each entry from the appointment start plus a fraction of a day: 0.1 is 2.4
        // hours, 09:00 to 11:24, and 0.35 is 8.4 hours, 17:24.
        Log(timing, "progress", "Desarme", null, "Se retiró la tapa de distribución; la correa estaba agrietada.", 0.1);
        Log(timing, "final", null, null, "Correa, tensor y bomba de agua nuevos.", 0.35);

        // El cambio de chapa: inspección de ingreso, pintada y terminado, con fotos, clips y voz.
        var side = appointments.First(a => a.Title.StartsWith("Chapa y pintura, lateral", StringComparison.Ordinal));
        Log(side, "progress", null, "body", "Inspección de ingreso: rayón profundo en el lateral derecho.", 0.1);
        Log(side, "progress", "Pintura", null, "Fondo y color aplicados.", 2.5);
        Log(side, "final", null, null, "Pulido final y entrega.", 3.6);
        // The entry with Area body is the inspection created above; the media below attach to it.
        var body = workLogs.First(l => workLogAppointment[l.Id] == side.Id && l.Area == "body");
        // Media IDs p1, p2... follow the list count, and each entry's time is the log time plus
        // that count in minutes, so they sort in call order.
        Photo(side, body, "photo", "right", false);
        Photo(side, body, "photo", "right", true);
        // The last argument is the duration in milliseconds, here 24 seconds.
        Photo(side, body, "video", "right", true, 24000);
        Photo(side, body, "audio", "front", false, 41000);

        var brakes = appointments.First(a => a.Title.StartsWith("Cambio de pastillas", StringComparison.Ordinal));
        Log(brakes, "progress", null, "mechanical", "Discos con desgaste parejo, pastillas al límite.", 0.1);
        Log(brakes, "final", null, null, "Pastillas y discos delanteros nuevos.", 0.3);
        var mech = workLogs.First(l => workLogAppointment[l.Id] == brakes.Id && l.Area == "mechanical");
        Photo(brakes, mech, "photo", "brakes", false);
        Photo(brakes, mech, "video", "brakes", false, 18000);

        // A needs a start, so the week start is passed and then cleared on the next line.
        A(diego, 1, "Service", mon, null, "requested");   // pedido desde la app del cliente, pendiente
        // [^1] is the appointment A just appended; with StartsAt null, only the requested date,
        // eight days past the week start, remains.
        appointments[^1].StartsAt = null; appointments[^1].RequestedDate = DateOnly.FromDateTime(mon.AddDays(8)); appointments[^1].Source = "app";
        A(silva, 0, "Cambio de aceite y filtros", mon, null, "requested");
        appointments[^1].StartsAt = null; appointments[^1].RequestedDate = DateOnly.FromDateTime(mon.AddDays(4)); appointments[^1].Source = "app";
    }

    /// <summary>
    /// Fixed 150 ms wait that most calls await before touching the data, so each of those calls
    /// completes asynchronously.
    /// </summary>
    static Task Done() => Task.Delay(150);

    // ---------------- cuenta ----------------

    public async Task<List<Membership>> MyMemberships()
    {
        await Done();
        // One approved membership wrapping the live shop object, so edits made through UpdateShop
        // show in it; SetupDoneAt is the moment of the call.
        return new List<Membership> { new() { Id = "m1", Status = "approved", SetupDoneAt = DateTimeOffset.Now, Shop = shop } };
    }

    public async Task<List<Appointment>> ListAppointments(string shopId, DateTime from, DateTime to)
    {
        await Done();
        // && binds tighter than ||, so requested entries are returned whatever the range, and the
        // rest when not cancelled, starting before to, and either ending (or, with no end,
        // starting) on or after from or still in_shop. Example: the clutch job starting at 08:30
        // on the week start is kept for a range beginning two days later because it is in_shop.
        return appointments.Where(a => a.Status is "requested"
            || a.Status != "cancelled" && (a.Starts < to) && ((a.Ends ?? a.Starts) >= from
            || a.Status == "in_shop")).ToList();
    }

    /// <summary>
    /// Always empty; the demo has no client cancellations.
    /// </summary>
    public Task<List<Appointment>> ListClientCancellations(string shopId) =>
        Task.FromResult(new List<Appointment>());

    public Task AckCancellation(string id) => Done();

    public async Task<Appointment?> GetAppointment(string id)
    { await Done(); return appointments.FirstOrDefault(a => a.Id == id); }

    /// <summary>
    /// Always empty; no vehicle colours are known.
    /// </summary>
    public Task<Dictionary<string, string>> VehicleColours(string shopId) => Task.FromResult(new Dictionary<string, string>());

    public async Task<WorkData> ListWork(string appointmentId)
    {
        await Done();
        // Both lists are ordered by creation time; logs are matched through the side dictionary,
        // media through the paired appointment ID.
        return new WorkData(
            workLogs.Where(l => workLogAppointment[l.Id] == appointmentId).OrderBy(l => l.CreatedAt).ToList(),
            workPhotos.Where(p => p.appt == appointmentId).Select(p => p.photo).OrderBy(p => p.CreatedAt).ToList());
    }

    public async Task<WorkData> ListWorkOf(IReadOnlyList<string> appointmentIds)
    {
        await Done();
        // Same as ListWork for several appointments at once; Contains scans the given list for
        // each log and each media entry.
        return new WorkData(
            workLogs.Where(l => appointmentIds.Contains(workLogAppointment[l.Id])).OrderBy(l => l.CreatedAt).ToList(),
            workPhotos.Where(p => appointmentIds.Contains(p.appt)).Select(p => p.photo).OrderBy(p => p.CreatedAt).ToList());
    }

    public async Task<string> StartWorkLog(string shopId, string appointmentId, string kind, string? name = null)
    {
        await Done();
        // Count plus a GUID keeps these IDs apart from the seeded w1, w2... even after deletions
        // shrink the count.
        var l = new WorkLog { Id = $"w{workLogs.Count + 1}-{Guid.NewGuid():N}", AppointmentId = appointmentId, Kind = kind, Name = name, CreatedAt = DateTimeOffset.Now };
        workLogs.Add(l); workLogAppointment[l.Id] = appointmentId; return l.Id;
    }

    public async Task SetWorkLogName(string id, string name)
    {
        await Done();
        var l = workLogs.FirstOrDefault(x => x.Id == id);
        // Trimmed; whitespace-only input clears the name to null, and unknown IDs are ignored.
        if (l != null) l.Name = name.Trim() is { Length: > 0 } n ? n : null;
    }

    public async Task SetWorkLogNote(string id, string note)
    {
        await Done();
        var l = workLogs.FirstOrDefault(x => x.Id == id);
        // Same rules as names: a blank note becomes null, and an unknown ID changes nothing.
        if (l != null) l.Note = note.Trim() is { Length: > 0 } n ? n : null;
    }

    public async Task DeleteWorkLog(WorkLog log, IReadOnlyList<WorkPhoto> photos)
    {
        await Done();
        // Media are removed by their LogId, so entries attached to no log stay.
        workLogs.RemoveAll(l => l.Id == log.Id);
        workPhotos.RemoveAll(p => p.photo.LogId == log.Id);
    }

    public async Task AddWorkPhoto(string shopId, string appointmentId, string? logId, byte[] photo, byte[] thumb, DateTimeOffset? taken)
    {
        await Done();
        var id = Guid.NewGuid().ToString();
        // The path is shopId/appointmentId/guid.jpg; the thumbnail goes under the key
        // Rules.ThumbOf derives from it, so WorkImage can serve either.
        var path = $"{shopId}/{appointmentId}/{id}.jpg";
        workFiles[path] = photo;
        workFiles[Rules.ThumbOf(path)] = thumb;
        workPhotos.Add((appointmentId, new WorkPhoto { Id = id, LogId = logId, Path = path, TakenAt = taken, CreatedAt = DateTimeOffset.Now }));
    }

    public async Task AddWorkMedia(string shopId, string appointmentId, string? logId, string media,
        byte[] file, byte[]? poster, long durationMs, DateTimeOffset? taken)
    {
        await Done();
        var id = Guid.NewGuid().ToString();
        // Any media other than video gets the m4a extension.
        var path = $"{shopId}/{appointmentId}/{id}.{(media == "video" ? "mp4" : "m4a")}";
        workFiles[path] = file;
        // A poster is stored only when one is given, under the key Rules.PosterOf derives from the
        // file path.
        if (poster != null) workFiles[Rules.PosterOf(path)] = poster;
        workPhotos.Add((appointmentId, new WorkPhoto
        {
            Id = id, LogId = logId, Path = path, Media = media, DurationMs = durationMs,
            TakenAt = taken, CreatedAt = DateTimeOffset.Now,
        }));
    }

    public async Task SetWorkNote(string id, string note)
    {
        await Done();
        // FirstOrDefault on a list of value tuples yields the default pair when nothing matches,
        // so photo is null and the note is skipped instead of throwing.
        var p = workPhotos.FirstOrDefault(x => x.photo.Id == id).photo;
        if (p != null) p.Note = note.Trim() is { Length: > 0 } n ? n : null;
    }

    public async Task DeleteWorkPhoto(WorkPhoto photo)
    {
        await Done();
        workPhotos.RemoveAll(p => p.photo.Id == photo.Id);
    }

    public async Task<byte[]> WorkImage(string key)
    {
        await Done();
        // Missing keys, including every seeded media path, raise ApiException with status 404.
        return workFiles.TryGetValue(key, out var b) ? b : throw new ApiException(404, "not_found", key);
    }

    public async Task<List<Appointment>> ListHistory(string shopId)
    {
        await Done();
        // Newest start first; scheduled and requested entries are left out.
        return appointments.Where(a => a.Status is "in_shop" or "done")
                           .OrderByDescending(a => a.Starts).ToList();
    }

    public async Task<List<Appointment>> ListInShop(string shopId)
    {
        await Done();
        var list = appointments.Where(a => a.Status == "in_shop").OrderBy(a => a.Starts).ToList();
        // Stages are written onto the shared appointment objects, newest log first; this loop
        // reads each log's own AppointmentId rather than the side dictionary.
        foreach (var a in list)
            a.Stages = workLogs.Where(l => l.AppointmentId == a.Id).OrderByDescending(l => l.CreatedAt)
                               .Select(l => new StageRow { Name = l.Name, Kind = l.Kind, Area = l.Area }).ToList();
        return list;
    }

    public async Task<string> SaveAppointment(string? id, string clientVehicleId, string title, string? notes, DateTime starts, DateTime? ends, string? service = null)
    {
        await Done();
        // A null or unknown id both lead to a new appointment.
        var a = id == null ? null : appointments.FirstOrDefault(x => x.Id == id);
        if (a == null)
        {
            // First throws InvalidOperationException when no client owns clientVehicleId.
            var client = clients.First(x => x.Vehicles.Any(v => v.Id == clientVehicleId));
            var v = client.Vehicles.First(x => x.Id == clientVehicleId);
            // Client and vehicle details are copied into new objects, so later edits to the client
            // or vehicle records do not change them.
            a = new Appointment
            {
                Id = $"a{appointments.Count + 1}-{Guid.NewGuid():N}", ShopId = shop.Id, ClientId = client.Id,
                ClientVehicleId = v.Id, VehicleId = v.VehicleId,
                Client = new AppointmentClient { Id = client.Id, Name = client.Name, Phone = client.Phone },
                Vehicle = new VehicleRef { Id = v.Id, Plate = v.Plate, Brand = v.Brand, Model = v.Model, Year = v.Year },
            };
            appointments.Add(a);
        }
        // Saving a requested appointment confirms it as scheduled; other statuses stay as they
        // are.
        if (a.Status == "requested") a.Status = "scheduled";
        a.Title = title;
        // A blank service keeps the current value, while blank notes on the next line clear to
        // null.
        if (!string.IsNullOrWhiteSpace(service)) a.Service = service;
        a.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes;
        // Start and end are overwritten on every save, so a requested entry gains its start here.
        a.StartsAt = starts;
        a.EndsAt = ends;
        return a.Id;
    }

    public async Task SetAppointmentClaim(string id, string claim)
    {
        await Done();
        appointments.First(x => x.Id == id).ClaimNumber = string.IsNullOrWhiteSpace(claim) ? null : claim.Trim();
    }

    public async Task SetAppointmentStatus(string id, string status)
    {
        await Done();
        var a = appointments.First(x => x.Id == id);
        a.Status = status;
        // Entering the shop before the planned start pulls the start back to Now: one due at 08:00
        // three days after the week start becomes 12:00 two days after it.
        if (status == "in_shop" && a.Starts > Now) a.StartsAt = Now;
    }

    public async Task DeleteAppointment(string id)
    {
        await Done();
        // Only the appointment is removed; its work logs and media stay in their lists.
        appointments.RemoveAll(x => x.Id == id);
    }

    // ---------------- clientes ----------------

    public async Task<List<ShopClient>> ListClients(string shopId) { await Done(); return clients.ToList(); }

    /// <summary>
    /// Null for unknown IDs; shopId is not checked.
    /// </summary>
    public async Task<ShopClient?> GetClient(string shopId, string id)
    { await Done(); return clients.FirstOrDefault(c => c.Id == id); }

    /// <summary>
    /// Normalises a draft into a vehicle: either a new one or the one passed as into, which is
    /// updated in place and returned.
    /// </summary>
    internal static ShopVehicle VehicleOf(VehicleDraft d, ShopVehicle? into = null)
    {
        var v = into ?? new ShopVehicle();
        // Blank turns whitespace-only fields into null and trims the rest; plate, VIN and engine
        // number are also upper-cased with the invariant culture.
        v.Plate = Blank(d.Plate)?.ToUpperInvariant();
        v.TaxId = Blank(d.TaxId);
        v.Department = Blank(d.Department);
        // The brand name goes through Rules.MakeName only when it is not blank.
        v.Brand = Blank(d.Brand) is { } b ? Rules.MakeName(b) : null; v.Model = Blank(d.Model);
        v.Trim = Blank(d.Trim);
        // A year that does not parse as an integer, such as an empty field, leaves Year null.
        v.Year = int.TryParse(d.Year.Trim(), out var y) ? y : null;
        v.Vin = Blank(d.Vin)?.ToUpperInvariant(); v.EngineNumber = Blank(d.EngineNumber)?.ToUpperInvariant(); v.Color = Blank(d.Color);
        v.VehicleType = Blank(d.VehicleType);
        // The insurer ID is copied unchanged, null included.
        v.InsurerId = d.InsurerId;
        return v;
    }

    internal static void Fill(ShopClient c, ClientDraft d)
    {
        // The name is trimmed but never turned into null, unlike the other fields.
        c.Name = d.Name.Trim();
        // The document is formatted by Rules before the blank check; the phone is converted to
        // E.164 only when not blank, and the email is lower-cased.
        c.Document = Blank(Rules.FormatDocument(d.Document)); c.Phone = Blank(d.Phone) == null ? null : Rules.E164Phone(d.Phone); c.Email = Blank(d.Email)?.ToLowerInvariant();
        c.Address = Blank(d.Address); c.Notes = Blank(d.Notes);
    }

    public async Task<string> CreateClient(string shopId, ClientDraft client, IReadOnlyList<VehicleDraft> vehicles)
    {
        await Done();
        // Count plus a GUID keeps new IDs apart from the seeded c1 to c9.
        var c = new ShopClient { Id = $"c{clients.Count + 1}-{Guid.NewGuid():N}" };
        Fill(c, client);
        // Drafts without data are dropped, so empty vehicle rows add nothing.
        foreach (var d in vehicles.Where(v => v.HasData))
        {
            var v = VehicleOf(d);
            v.Id = Guid.NewGuid().ToString("N"); v.ClientId = c.Id;
            c.Vehicles.Add(v);
        }
        clients.Add(c);
        // Re-sorted so the new client takes its place by name.
        clients.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
        return c.Id;
    }

    /// <summary>
    /// Only the client fields change and the vehicles stay; First throws for an unknown ID.
    /// </summary>
    public async Task UpdateClient(string id, ClientDraft client) { await Done(); Fill(clients.First(c => c.Id == id), client); }

    public async Task DeleteClient(string id) { await Done(); clients.RemoveAll(c => c.Id == id); }

    public async Task SaveVehicle(string shopId, string clientId, VehicleDraft vehicle, string? existingId)
    {
        await Done();
        var c = clients.First(x => x.Id == clientId);
        // An existingId that does not belong to this client is treated as a new vehicle.
        var existing = existingId == null ? null : c.Vehicles.FirstOrDefault(v => v.Id == existingId);
        if (existing != null) VehicleOf(vehicle, existing);
        else
        {
            var v = VehicleOf(vehicle);
            v.Id = Guid.NewGuid().ToString("N"); v.ClientId = clientId;
            c.Vehicles.Add(v);
        }
    }

    public async Task DeleteVehicle(string id)
    {
        await Done();
        // Searches every client; appointments keep their own copy of the vehicle.
        foreach (var c in clients) c.Vehicles.RemoveAll(v => v.Id == id);
    }

    /// <summary>Datos que el cliente autorizó compartir con este taller.</summary>
    public async Task<SharedData?> ClientShared(string clientVehicleId)
    {
        // Returns the same fixed person and policy for any linked vehicle; the dates are built
        // from the current year, so the licence expires four years ahead and the policy next year.
        await Done();
        // Solo los vehículos vinculados a una cuenta de la app tienen datos compartidos.
        if (!clients.Any(c => c.Vehicles.Any(v => v.Id == clientVehicleId && v.VehicleId != null))) return null;
        return new SharedData
        {
            People = new()
            {
                new SharedPerson
                {
                    Name = "Valentina Gómez", Phone = "+59899870034", Email = "vale.gomez@mail.example",
                    License = new SharedLicense
                    {
                        DocNumber = "5034118", Categories = new() { "A" },
                        ExpiryDate = $"{DateTime.Today.Year + 4}-03-14",
                    },
                },
            },
            Policies = new()
            {
                new SharedPolicy { InsurerId = "sura", PolicyNumber = "AU-2231870", ValidTo = $"{DateTime.Today.Year + 1}-02-28" },
            },
        };
    }

    /// <summary>
    /// Returns the internal list itself rather than a copy.
    /// </summary>
    public async Task<List<InsurerOption>> Insurers() { await Done(); return insurers; }

    public async Task<List<BrandOption>> Brands()
    {
        await Done();
        // Each logo's relative path is appended to this base to form LogoUrl.
        const string store = "https://YOUR_PROJECT_REF.supabase.co/storage/v1/object/public/brand-logos/";
        return new Dictionary<string, string>
        {
            ["BYD"] = "byd/1793030459429.svg", ["Chevrolet"] = "chevrolet/1793030464116.svg",
            ["Fiat"] = "fiat/1793030469990.svg", ["Ford"] = "ford/1793030471072.svg",
            ["Hyundai"] = "hyundai/1793030481576.svg", ["Kia"] = "kia/1793030489093.svg",
            ["Mercedes-Benz"] = "mercedes-benz/1793030671157.svg", ["Nissan"] = "nissan/1793030499357.svg",
            ["Peugeot"] = "peugeot/1793032559544.svg", ["Renault"] = "renault/1793030507217.svg",
            ["Suzuki"] = "suzuki/1793030510433.svg", ["Toyota"] = "toyota/1793030511919.svg",
            ["Volkswagen"] = "volkswagen/1793030516122.svg",
        }.Select(l => new BrandOption { Brand = l.Key, LogoUrl = store + l.Value }).ToList();
    }

    public async Task UpdateShop(string shopId, ShopDraft d)
    {
        await Done();
        shop.Name = d.Name.Trim();
        // A blank phone empties the list; otherwise the list holds one normalised number with no
        // Type set.
        shop.Phones = string.IsNullOrWhiteSpace(d.Phone) ? new() : new() { new Phone { E164 = Rules.E164Phone(d.Phone) } };
        shop.Email = d.Email.Trim();
        shop.Address = d.Address.Trim(); shop.Department = d.Department.Trim(); shop.City = d.City.Trim();
        // Services are copied into a new list, so later changes to the draft's collection do not
        // reach the shop.
        shop.Services = d.Services.ToList();
    }

    public async Task SaveHours(string shopId, IReadOnlyList<OpeningDay> days)
    {
        await Done();
        // Empty input stores null; otherwise the days are sorted by their Day number.
        shop.OpeningHours = days.Count == 0 ? null : days.OrderBy(d => d.Day).ToList();
    }

    public async Task SavePlace(string shopId, string? url)
    {
        await Done();
        shop.MapsUrl = string.IsNullOrWhiteSpace(url) ? null : url.Trim();
    }

    public async Task SaveColors(string shopId, string? accent, string? accent2)
    {
        await Done();
        // Stored as given, nulls included, with no format check.
        shop.AccentColor = accent; shop.Accent2Color = accent2;
    }

    public async Task SaveBrands(string shopId, IReadOnlyList<string> official, bool others)
    {
        await Done();
        // Both lists are copied, so the caller's collections stay separate from the shop.
        shop.OfficialBrands = official.ToList(); shop.AllBrands = others;
    }

    public async Task SaveInsurers(string shopId, IReadOnlyList<string> ids)
    {
        await Done();
        shop.InsurerIds = ids.ToList();
    }

    /// <summary>
    /// The upload is only awaited and nothing is stored; LogoUrl answers null for any path.
    /// </summary>
    public Task UploadLogo(Shop s, byte[] data, string contentType) => Done();

    // ---------------- dispositivos conectados ----------------

    readonly List<ShopDevice> devices = new()
    {
        new ShopDevice { Id = "d1", Alias = "Tablet del taller", Platform = "ios", Model = "iPad Air", SeenAt = DateTimeOffset.Now.AddSeconds(-30) },
        new ShopDevice { Id = "d2", Alias = "Celular de Martín", Platform = "android", Model = "Pixel 8", SeenAt = DateTimeOffset.Now.AddDays(-1).AddHours(-2) },
    };

    public Task<string?> WebSession() => Task.FromResult<string?>(null);

    public Task TouchPrintStation(string shopId, string deviceId, string name) => Task.CompletedTask;

    /// <summary>
    /// A new GUID on each call, so every poll sees a changed revision.
    /// </summary>
    public Task<string?> ShopRevision(string shopId) => Task.FromResult<string?>(Guid.NewGuid().ToString("N"));

    public Task<List<PrintJob>> WaitingPrintJobs(string shopId) => Task.FromResult(new List<PrintJob>());

    /// <summary>
    /// Claims always fail, and WaitingPrintJobs is always empty, so no print job is ever handled.
    /// </summary>
    public Task<bool> ClaimPrintJob(string id, string deviceId) => Task.FromResult(false);

    /// <summary>
    /// Devices are listed by alias; the single print station shows as seen 20 seconds before each
    /// call, while device SeenAt values were fixed when this object was created.
    /// </summary>
    public Task<DevicesData> ListDevices(string shopId) => Task.FromResult(new DevicesData(
        devices.OrderBy(d => d.Alias).ToList(),
        new List<PrintStationInfo>
        {
            new() { Id = "p1", Name = "Recepción", SeenAt = DateTimeOffset.Now.AddSeconds(-20) },
        }));

    public async Task RenameDevice(string id, string alias)
    {
        await Done();
        var d = devices.FirstOrDefault(d => d.Id == id);
        // Trimmed with no blank check; unknown IDs are ignored.
        if (d != null) d.Alias = alias.Trim();
    }

    public async Task RemoveDevice(string id)
    {
        await Done();
        devices.RemoveAll(d => d.Id == id);
    }

    public async Task SignOutDevice(string id)
    {
        await Done();
        var d = devices.FirstOrDefault(d => d.Id == id);
        // The device is stamped but kept in the list; RemoveDevice is what drops it.
        if (d != null) d.SignedOutAt = DateTimeOffset.Now;
    }

    public Task SendToDevice(string shopId, string deviceId, string appointmentId, string logId) => Done();

    public string? LogoUrl(string path) => null;

    public Task<bool> ReportDevice(DeviceReport r) => Task.FromResult(false);

    // ---------------- datos de muestra ----------------

    ShopClient C(string name, string? document, string? phone, string? email, params ShopVehicle[] vehicles)
    {
        // IDs come from the current count, and each vehicle then gets the client ID plus -vN by
        // position, e.g. c3-v2 for the second vehicle of the third client created.
        var c = new ShopClient { Id = $"c{clients.Count + 1}", Name = name, Document = document, Phone = phone, Email = email,
                           Vehicles = vehicles.ToList() };
        foreach (var v in c.Vehicles) { v.ClientId = c.Id; v.Id = $"{c.Id}-v{c.Vehicles.IndexOf(v) + 1}"; }
        clients.Add(c);
        return c;
    }

    /// <summary>
    /// Every sample vehicle gets the same department.
    /// </summary>
    internal static ShopVehicle V(string plate, string brand, string model, int year,
        string? insurer = null, string? taxId = null, string? vin = null)
        => new()
        {
            Plate = plate, Brand = brand, Model = model, Year = year, InsurerId = insurer,
            TaxId = taxId, Vin = vin, Department = "Montevideo",
        };

    /// <summary>
    /// vehicle is an index into the client's Vehicles and must be in range; IDs a1, a2... follow
    /// the list count, and every appointment made here is marked as coming from the shop.
    /// </summary>
    void A(ShopClient c, int vehicle, string title, DateTime start, DateTime? end = null,
        string status = "scheduled", string? notes = null)
    {
        var v = c.Vehicles[vehicle];
        appointments.Add(new Appointment
            {
                Id = $"a{appointments.Count + 1}",
                ShopId = shop.Id,
                ClientId = c.Id,
                ClientVehicleId = v.Id,
                VehicleId = v.VehicleId,
                Source = "shop",
                Status = status,
                Title = title,
                Notes = notes,
                StartsAt = start,
                EndsAt = end,
                Client = new AppointmentClient { Id = c.Id, Name = c.Name, Phone = c.Phone },
                Vehicle = new VehicleRef { Id = v.Id, Plate = v.Plate, Brand = v.Brand, Model = v.Model, Year = v.Year },
            });
    }

    void Log(Appointment a, string kind, string? name, string? area, string note, double daysAfter)
    {
        // StartsAt must be set, since Value throws InvalidOperationException on null; the log time
        // is the start plus daysAfter days.
        var l = new WorkLog { Id = $"w{workLogs.Count + 1}", Kind = kind, Name = name, Area = area, Note = note,
                              AppointmentId = a.Id, CreatedAt = a.StartsAt!.Value.AddDays(daysAfter) };
        workLogs.Add(l); workLogAppointment[l.Id] = a.Id;
    }

    /// <summary>Foto, voz o clip de muestra, sin bytes.</summary>
    void Photo(Appointment a, WorkLog log, string media, string step, bool detail, long? ms = null)
    {
        var id = $"p{workPhotos.Count + 1}";
        // Anything that is not video or audio gets a jpg path.
        var ext = media == "video" ? "mp4" : media == "audio" ? "m4a" : "jpg";
        workPhotos.Add((a.Id, new WorkPhoto
            {
                Id = id, LogId = log.Id, Path = $"{shop.Id}/{a.Id}/{id}.{ext}", Media = media, Step = step,
                Detail = detail, DurationMs = ms, CreatedAt = log.CreatedAt.AddMinutes(workPhotos.Count),
            }));
    }

    /// <summary>
    /// Returns the trimmed text, or null for null, empty or whitespace-only input.
    /// </summary>
    internal static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
