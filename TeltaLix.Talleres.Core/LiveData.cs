/*
 * Implements each IWorkshopData operation as one or more calls on a single SupabaseClient. Reads
 * are PostgREST query strings, inserts and updates take JsonObject rows, and files go to two
 * Storage buckets. New rows get a Guid made here before insert, so methods can return the id
 * without reading the row back. Free-text and draft normalisation goes through DemoData helpers
 * (Blank, Fill, VehicleOf). Multi-step operations run as separate requests in a fixed order:
 * uploads come before the row that names the file, and file removal before row deletion.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeltaLix.Talleres.Core;

// The shop's data over the real client: PostgREST tables named after the models, Storage for
// the files, one rpc where the server has to decide. Every member means what DemoData's does.
public sealed class LiveData : IWorkshopData
{
    /// <summary>
    /// The only dependency. Its Session supplies the user id for memberships, and its Url builds
    /// the Storage and function addresses.
    /// </summary>
    private readonly SupabaseClient c;
    public LiveData(SupabaseClient c) => this.c = c;

    /// <summary>
    /// Captures go to this bucket and are read back only under the session (WorkImage). Logos, in
    /// the next bucket, are handed out through PublicUrl.
    /// </summary>
    private const string Media = "work-media";
    private const string Logos = "shop-logos";

    // A visit comes with its client and vehicle embedded, so a card is drawn from one row.
    private const string Visit = "*,client:shop_clients!client_id(id,name,phone,email)," +
                                 "vehicle:client_vehicles!client_vehicle_id(id,plate,brand,model,year,color)";

    /// <summary>
    /// Embeds each client's vehicles, and the second parameter filters that embedded list to
    /// non-deleted vehicles. DeleteVehicle only sets deleted, so this filter is what hides removed
    /// ones. The text carries its own &amp;, so it is spliced in as select={WithVehicles}.
    /// </summary>
    private const string WithVehicles = "*,vehicles:client_vehicles(*)&vehicles.deleted=is.false";

    // ---------------- account ----------------

    public Task<List<Membership>> MyMemberships() =>
        c.Get<List<Membership>>($"memberships?select=id,status,setup_done_at,shop:shops(*)&user_id=eq.{c.Session?.User.Id}");

    // ---------------- visits ----------------

    // Requests always; the rest that are not cancelled, start before `to` and end (or start) from
    // `from` on, and every car still in the shop.
    public Task<List<Appointment>> ListAppointments(string shopId, DateTime from, DateTime to) =>
        c.Get<List<Appointment>>($"appointments?select={Visit}&shop_id=eq.{shopId}" +
            $"&or=(status.eq.requested,and(status.neq.cancelled,starts_at.lt.{At(to)}," +
            $"or(ends_at.gte.{At(from)},and(ends_at.is.null,starts_at.gte.{At(from)}),status.eq.in_shop)))" +
            "&order=starts_at.asc.nullslast");

    /// <summary>
    /// With an id, this updates an existing visit and returns the same id. Without one, it creates
    /// a visit whose shop, client and vehicle ids are copied from the client_vehicles row. Blank
    /// notes are stored as null.
    /// </summary>
    public async Task<string> SaveAppointment(string id, string clientVehicleId, string title, string notes,
        DateTime starts, DateTime? ends, string? service = null)
    {
        // new DateTimeOffset(DateTime) takes the machine's local offset for Local or Unspecified
        // values.
        var columns = new JsonObject
        {
            ["title"] = title,
            ["notes"] = string.IsNullOrWhiteSpace(notes) ? null : notes,
            ["starts_at"] = new DateTimeOffset(starts),
            ["ends_at"] = ends is { } e ? new DateTimeOffset(e) : null,
        };
        // service is set only when given, so an update without it leaves the stored value alone.
        if (!string.IsNullOrWhiteSpace(service)) columns["service"] = service;
        if (id != null)
        {
            // The status filter makes this a no-op unless the visit is still a request. A
            // requested visit becomes scheduled when the shop saves it; any other status is kept.
            await c.Update("appointments", $"id=eq.{id}&status=eq.requested", new JsonObject { ["status"] = AppointmentStatus.Scheduled });
            await c.Update("appointments", $"id=eq.{id}", columns);
            return id;
        }
        // A new visit belongs to the vehicle's owner and to the owner's shop.
        var owner = (await c.Get<JsonArray>(
            $"client_vehicles?select=vehicle_id,client_id,client:shop_clients(shop_id)&id=eq.{clientVehicleId}"))[0]!;
        // The id is created here so it can be returned without reading the new row. If the vehicle
        // lookup above matched no row, [0] has already thrown and nothing was written.
        id = Guid.NewGuid().ToString();
        columns["id"] = id;
        // DeepClone is needed because a JsonNode can belong to only one parent. The looked-up
        // values are moved into columns, and without the copy this would throw.
        columns["shop_id"] = owner["client"]?["shop_id"]?.DeepClone();
        columns["client_id"] = owner["client_id"]?.DeepClone();
        columns["client_vehicle_id"] = clientVehicleId;
        columns["vehicle_id"] = owner["vehicle_id"]?.DeepClone();
        columns["source"] = "shop";
        columns["status"] = AppointmentStatus.Scheduled;
        await c.Insert("appointments", columns);
        return id;
    }

    // A client's cancellation stays until the shop has seen it.
    public Task<List<Appointment>> ListClientCancellations(string shopId) =>
        c.Get<List<Appointment>>($"appointments?select={Visit}&shop_id=eq.{shopId}&status=eq.cancelled" +
            "&cancelled_by=eq.client&cancellation_seen_at=is.null&order=starts_at");

    /// <summary>
    /// Stamping the seen time drops the visit from ListClientCancellations, which keeps only rows
    /// where it is null.
    /// </summary>
    public Task AckCancellation(string id) =>
        c.Update("appointments", $"id=eq.{id}", new JsonObject { ["cancellation_seen_at"] = DateTimeOffset.UtcNow });

    // Each car in the shop with its stages, newest first.
    public Task<List<Appointment>> ListInShop(string shopId) =>
        c.Get<List<Appointment>>($"appointments?select={Visit},stages:work_logs(name,kind,area)&shop_id=eq.{shopId}" +
            "&status=eq.in_shop&order=starts_at&stages.order=created_at.desc");

    /// <summary>
    /// Cars still in the shop and finished visits, newest start first.
    /// </summary>
    public Task<List<Appointment>> ListHistory(string shopId) =>
        c.Get<List<Appointment>>($"appointments?select={Visit}&shop_id=eq.{shopId}" +
            "&status=in.(in_shop,done)&order=starts_at.desc");

    /// <summary>
    /// Null when no visit has that id.
    /// </summary>
    public async Task<Appointment?> GetAppointment(string id) =>
        (await c.Get<List<Appointment>>($"appointments?select={Visit}&id=eq.{id}")).FirstOrDefault();

    /// <summary>
    /// One colour per vehicle is expected; ToDictionary throws if a client_vehicle_id appears
    /// twice.
    /// </summary>
    public async Task<Dictionary<string, string>> VehicleColours(string shopId) =>
        (await c.Get<List<ColourRow>>($"vehicle_colours?select=client_vehicle_id,colour&shop_id=eq.{shopId}"))
            .ToDictionary(r => r.ClientVehicleId, r => r.Colour);

    // Moving in before the planned start makes it start now.
    public async Task SetAppointmentStatus(string id, string status)
    {
        // The status is written first, then the start is adjusted.
        await c.Update("appointments", $"id=eq.{id}", new JsonObject { ["status"] = status });
        if (status == AppointmentStatus.InShop)
        {
            var now = DateTimeOffset.Now;
            // The starts_at filter matches only when the planned start is still in the future. A
            // visit moved in early starts now; one moved in late keeps its start.
            await c.Update("appointments", $"id=eq.{id}&starts_at=gt.{At(now)}", new JsonObject { ["starts_at"] = now });
        }
    }

    /// <summary>
    /// Goes through DemoData.Blank, like the other free-text columns.
    /// </summary>
    public Task SetAppointmentClaim(string id, string claim) =>
        c.Update("appointments", $"id=eq.{id}", new JsonObject { ["claim_number"] = DemoData.Blank(claim) });

    public Task DeleteAppointment(string id) => c.Delete("appointments", $"id=eq.{id}");

    // ---------------- work journal ----------------

    public Task<WorkData> ListWork(string appointmentId) => ListWorkOf([appointmentId]);

    /// <summary>
    /// An empty id list returns empty data without any request.
    /// </summary>
    public async Task<WorkData> ListWorkOf(IReadOnlyList<string> appointmentIds)
    {
        if (appointmentIds.Count == 0) return new WorkData([], []);
        // One filter serves both tables, oldest first, so logs and captures come back in creation
        // order.
        var ids = $"appointment_id=in.({string.Join(",", appointmentIds)})&order=created_at";
        // Two requests, logs first, then captures.
        return new WorkData(await c.Get<List<WorkLog>>("work_logs?" + ids), await c.Get<List<WorkPhoto>>("work_photos?" + ids));
    }

    /// <summary>
    /// A null name is sent as JSON null.
    /// </summary>
    public async Task<string> StartWorkLog(string shopId, string appointmentId, string kind, string? name = null)
    {
        var id = Guid.NewGuid().ToString();
        await c.Insert("work_logs", new JsonObject
        {
            ["id"] = id, ["shop_id"] = shopId, ["appointment_id"] = appointmentId, ["kind"] = kind, ["name"] = name,
        });
        return id;
    }

    public Task SetWorkLogName(string id, string name) =>
        c.Update("work_logs", $"id=eq.{id}", new JsonObject { ["name"] = DemoData.Blank(name) });

    public Task SetWorkLogNote(string id, string note) =>
        c.Update("work_logs", $"id=eq.{id}", new JsonObject { ["note"] = DemoData.Blank(note) });

    // The stage goes with its captures and their files.
    public async Task DeleteWorkLog(WorkLog log, IReadOnlyList<WorkPhoto> photos)
    {
        // Each capture's files go first, then the capture rows pointing at this log through
        // log_id, then the log row itself.
        foreach (var p in photos) await RemoveFiles(p);
        await c.Delete("work_photos", $"log_id=eq.{log.Id}");
        await c.Delete("work_logs", $"id=eq.{log.Id}");
    }

    /// <summary>
    /// The capture is stored at shopId/appointmentId/id.jpg, with its thumbnail at Rules.ThumbOf of
    /// that path. Both uploads finish before the row is inserted.
    /// </summary>
    public async Task AddWorkPhoto(string shopId, string appointmentId, string? logId, byte[] photo, byte[] thumb, DateTimeOffset? taken)
    {
        var id = Guid.NewGuid().ToString();
        var path = $"{shopId}/{appointmentId}/{id}.jpg";
        await c.Upload(Media, path, photo, "image/jpeg");
        await c.Upload(Media, Rules.ThumbOf(path), thumb, "image/jpeg");
        await c.Insert("work_photos", Capture(id, shopId, appointmentId, logId, path, WorkMedia.Photo, taken));
    }

    public async Task AddWorkMedia(string shopId, string appointmentId, string? logId, string media,
        byte[] file, byte[]? poster, long durationMs, DateTimeOffset? taken)
    {
        var id = Guid.NewGuid().ToString();
        // Any media other than Video is stored as audio: .m4a with audio/mp4.
        var video = media == WorkMedia.Video;
        var path = $"{shopId}/{appointmentId}/{id}.{(video ? "mp4" : "m4a")}";
        await c.Upload(Media, path, file, video ? "video/mp4" : "audio/mp4");
        // The poster is optional and goes to Rules.PosterOf of the main path.
        if (poster != null) await c.Upload(Media, Rules.PosterOf(path), poster, "image/jpeg");
        var row = Capture(id, shopId, appointmentId, logId, path, media, taken);
        // Only these captures carry a duration; photo rows leave it out.
        row["duration_ms"] = durationMs;
        await c.Insert("work_photos", row);
    }

    /// <summary>
    /// The row shared by photos and other media. A null logId or taken time is stored as JSON null.
    /// </summary>
    private static JsonObject Capture(string id, string shopId, string appointmentId, string? logId, string path,
        string media, DateTimeOffset? taken) => new()
    {
        ["id"] = id, ["shop_id"] = shopId, ["appointment_id"] = appointmentId, ["log_id"] = logId,
        ["path"] = path, ["media"] = media, ["taken_at"] = taken,
    };

    public Task SetWorkNote(string id, string note) =>
        c.Update("work_photos", $"id=eq.{id}", new JsonObject { ["note"] = DemoData.Blank(note) });

    /// <summary>
    /// The files are removed before the row, as in DeleteWorkLog.
    /// </summary>
    public async Task DeleteWorkPhoto(WorkPhoto photo)
    {
        await RemoveFiles(photo);
        await c.Delete("work_photos", $"id=eq.{photo.Id}");
    }

    /// <summary>
    /// Removes each path that Rules.FilesOf gives for the capture, one request at a time.
    /// </summary>
    private async Task RemoveFiles(WorkPhoto p)
    {
        foreach (var path in Rules.FilesOf(p)) await c.Remove(Media, path);
    }

    // The bucket is private: read under the session.
    public Task<byte[]> WorkImage(string key) =>
        c.SessionFile(HttpMethod.Get, $"{c.Url}/storage/v1/object/authenticated/{Media}/{key}");

    // ---------------- clients ----------------

    public Task<List<ShopClient>> ListClients(string shopId) =>
        c.Get<List<ShopClient>>($"shop_clients?select={WithVehicles}&shop_id=eq.{shopId}&order=name");

    /// <summary>
    /// The shop filter also applies, so a client id from another shop gives null.
    /// </summary>
    public async Task<ShopClient?> GetClient(string shopId, string id) =>
        (await c.Get<List<ShopClient>>($"shop_clients?select={WithVehicles}&shop_id=eq.{shopId}&id=eq.{id}")).FirstOrDefault();

    /// <summary>
    /// The client row is inserted first, then all vehicle drafts with data in one batch insert that
    /// points at it. With no such drafts, the second request is skipped.
    /// </summary>
    public async Task<string> CreateClient(string shopId, ClientDraft client, IReadOnlyList<VehicleDraft> vehicles)
    {
        var id = Guid.NewGuid().ToString();
        var row = ClientColumns(client);
        row["id"] = id; row["shop_id"] = shopId; row["source"] = "manual";
        await c.Insert("shop_clients", row);
        // The cast to JsonNode is needed to build the JsonArray from the new vehicle rows.
        var rows = new JsonArray(vehicles.Where(v => v.HasData).Select(v => (JsonNode)NewVehicle(shopId, id, v)).ToArray());
        if (rows.Count > 0) await c.Insert("client_vehicles", rows);
        return id;
    }

    public Task UpdateClient(string id, ClientDraft client) => c.Update("shop_clients", $"id=eq.{id}", ClientColumns(client));

    public Task DeleteClient(string id) => c.Delete("shop_clients", $"id=eq.{id}");

    /// <summary>
    /// A null or empty existingId inserts a new row with a fresh id. Otherwise only the vehicle
    /// columns are updated, and the shop and client links stay as they were.
    /// </summary>
    public Task SaveVehicle(string shopId, string clientId, VehicleDraft vehicle, string? existingId) =>
        string.IsNullOrEmpty(existingId)
            ? c.Insert("client_vehicles", NewVehicle(shopId, clientId, vehicle))
            : c.Update("client_vehicles", $"id=eq.{existingId}", VehicleColumns(vehicle));

    // Visits keep pointing at it, so a removed vehicle is only marked.
    public Task DeleteVehicle(string id) =>
        c.Update("client_vehicles", $"id=eq.{id}", new JsonObject { ["deleted"] = true });

    // What the client chose to share is the server's to decide.
    public async Task<SharedData?> ClientShared(string clientVehicleId) =>
        JsonSerializer.Deserialize<SharedData>(
            await c.Rpc("client_shared", new JsonObject { ["client_vehicle_id"] = clientVehicleId }), Json.Options);

    // The same trimming and formatting as the sample backend.
    private static JsonObject ClientColumns(ClientDraft d)
    {
        // Runs the draft through DemoData.Fill on a throwaway ShopClient, then copies only the
        // listed columns from it.
        var x = new ShopClient();
        DemoData.Fill(x, d);
        return new JsonObject
        {
            ["name"] = x.Name, ["document"] = x.Document, ["phone"] = x.Phone, ["email"] = x.Email,
            ["address"] = x.Address, ["notes"] = x.Notes,
        };
    }

    /// <summary>
    /// Adds the fresh id and the shop and client links to the vehicle columns.
    /// </summary>
    private static JsonObject NewVehicle(string shopId, string clientId, VehicleDraft d)
    {
        var row = VehicleColumns(d);
        row["id"] = Guid.NewGuid().ToString(); row["shop_id"] = shopId; row["client_id"] = clientId;
        return row;
    }

    /// <summary>
    /// DemoData.VehicleOf turns the draft into a vehicle; its fields are copied one to one into
    /// snake_case columns.
    /// </summary>
    private static JsonObject VehicleColumns(VehicleDraft d)
    {
        var v = DemoData.VehicleOf(d);
        return new JsonObject
        {
            ["plate"] = v.Plate, ["tax_id"] = v.TaxId, ["department"] = v.Department, ["brand"] = v.Brand,
            ["model"] = v.Model, ["trim"] = v.Trim, ["year"] = v.Year, ["vin"] = v.Vin,
            ["engine_number"] = v.EngineNumber, ["color"] = v.Color, ["vehicle_type"] = v.VehicleType,
            ["insurer_id"] = v.InsurerId,
        };
    }

    // ---------------- the shop's public card ----------------

    public Task<List<InsurerOption>> Insurers() => c.Get<List<InsurerOption>>("insurers?select=id,brand&order=brand");

    public Task<List<BrandOption>> Brands() => c.Get<List<BrandOption>>("brands?select=brand,logo_url,mark&order=brand");

    /// <summary>
    /// Text fields are trimmed. phones is an empty list when no phone is given, otherwise one entry
    /// in E.164 form from Rules.E164Phone.
    /// </summary>
    public Task UpdateShop(string shopId, ShopDraft d) => Shop(shopId, new JsonObject
    {
        ["name"] = d.Name.Trim(),
        ["phones"] = Node(string.IsNullOrWhiteSpace(d.Phone) ? [] : new List<Phone> { new() { E164 = Rules.E164Phone(d.Phone) } }),
        ["email"] = d.Email.Trim(), ["address"] = d.Address.Trim(), ["department"] = d.Department.Trim(),
        ["city"] = d.City.Trim(), ["services"] = Node(d.Services),
    });

    /// <summary>
    /// Days are sorted by Day before saving, and an empty list is stored as null rather than [].
    /// </summary>
    public Task SaveHours(string shopId, IReadOnlyList<OpeningDay> days) =>
        Shop(shopId, new JsonObject { ["opening_hours"] = days.Count == 0 ? null : Node(days.OrderBy(d => d.Day).ToList()) });

    // The point is read off the link itself, so the card centres on the shop.
    public Task SavePlace(string shopId, string? url)
    {
        // A blank link clears all three columns. When Rules.MapsCoords finds no point, latitude
        // and longitude are stored as null while the link is kept.
        var link = DemoData.Blank(url);
        var point = link == null ? null : Rules.MapsCoords(link);
        return Shop(shopId, new JsonObject { ["maps_url"] = link, ["latitude"] = point?.lat, ["longitude"] = point?.lng });
    }

    public Task SaveColors(string shopId, string? accent, string? accent2) =>
        Shop(shopId, new JsonObject { ["accent_color"] = accent, ["accent2_color"] = accent2 });

    public Task SaveBrands(string shopId, IReadOnlyList<string> official, bool others) =>
        Shop(shopId, new JsonObject { ["official_brands"] = Node(official.ToList()), ["all_brands"] = others });

    public Task SaveInsurers(string shopId, IReadOnlyList<string> ids) =>
        Shop(shopId, new JsonObject { ["insurer_ids"] = Node(ids.ToList()) });

    // A logo is never overwritten: each upload has a path of its own, so it can be cached for long.
    public async Task UploadLogo(Shop shop, byte[] data, string contentType)
    {
        // The extension is the content type's last segment: image/png gives png, and image/svg+xml
        // gives svg+xml.
        var path = $"{shop.Id}/{Guid.NewGuid():N}.{contentType.Split('/')[^1]}";
        // 31536000 seconds is 365 days.
        await c.Upload(Logos, path, data, contentType, cacheSeconds: 31536000);
        await Shop(shop.Id, new JsonObject { ["logo_path"] = path });
    }

    /// <summary>
    /// Null or empty paths give null instead of a URL.
    /// </summary>
    public string? LogoUrl(string? path) => string.IsNullOrEmpty(path) ? null : c.PublicUrl(Logos, path);

    /// <summary>
    /// Every shop edit above is a partial update of the shops row with that id.
    /// </summary>
    private Task Shop(string shopId, JsonObject columns) => c.Update("shops", $"id=eq.{shopId}", columns);

    // ---------------- devices and printing ----------------

    public async Task<bool> ReportDevice(DeviceReport r)
    {
        // A PUT of the report as JSON to the me/device function. The method returns true once the
        // call completes and has no path that returns false.
        await c.SessionFile(HttpMethod.Put, $"{c.Url}/functions/v1/me/device",
            JsonSerializer.SerializeToUtf8Bytes(r, Json.Options), "application/json");
        return true;
    }

    // The first sighting adds the station; every later one refreshes it.
    public async Task TouchPrintStation(string shopId, string deviceId, string name)
    {
        // seen holds the columns shared by the insert and the fallback update.
        var seen = new JsonObject { ["name"] = name, ["seen_at"] = DateTimeOffset.UtcNow };
        try
        {
            // The insert works on a copy, so the id and shop_id added here never reach the update,
            // which rewrites only name and seen_at.
            var row = (JsonObject)seen.DeepClone();
            row["id"] = deviceId; row["shop_id"] = shopId;
            await c.Insert("print_stations", row);
        }
        catch (ApiException x) when (x.Status == 409)
        {
            await c.Update("print_stations", $"id=eq.{deviceId}", seen);
        }
    }

    /// <summary>
    /// The revision is returned as its raw JSON text. Null when the shop has no row or the field is
    /// missing.
    /// </summary>
    public async Task<string?> ShopRevision(string shopId) =>
        (await c.Get<List<JsonElement>>($"shops?select=revision&id=eq.{shopId}"))
            .Select(r => r.TryGetProperty("revision", out var v) ? v.ToString() : null).FirstOrDefault();

    /// <summary>
    /// Jobs no station has claimed yet, oldest first.
    /// </summary>
    public Task<List<PrintJob>> WaitingPrintJobs(string shopId) =>
        c.Get<List<PrintJob>>($"print_jobs?shop_id=eq.{shopId}&claimed_by=is.null&order=created_at");

    // Two stations may see the same job: the server gives it to one.
    public async Task<bool> ClaimPrintJob(string id, string deviceId) =>
        JsonSerializer.Deserialize<bool>(await c.Rpc("claim_print_job", new JsonObject { ["job_id"] = id, ["device_id"] = deviceId }));

    /// <summary>
    /// Two requests in turn: devices by alias, then print stations by name.
    /// </summary>
    public async Task<DevicesData> ListDevices(string shopId) => new(
        await c.Get<List<ShopDevice>>($"shop_devices?shop_id=eq.{shopId}&order=alias"),
        await c.Get<List<PrintStationInfo>>($"print_stations?shop_id=eq.{shopId}&order=name"));

    /// <summary>
    /// The alias is stored trimmed.
    /// </summary>
    public Task RenameDevice(string id, string alias) =>
        c.Update("shop_devices", $"id=eq.{id}", new JsonObject { ["alias"] = alias.Trim() });

    public Task RemoveDevice(string id) => c.Delete("shop_devices", $"id=eq.{id}");

    /// <summary>
    /// Stamps the sign-out time; the device row stays.
    /// </summary>
    public Task SignOutDevice(string id) =>
        c.Update("shop_devices", $"id=eq.{id}", new JsonObject { ["signed_out_at"] = DateTimeOffset.UtcNow });

    // Reaching the phone is the server's part.
    public Task SendToDevice(string shopId, string deviceId, string appointmentId, string logId) =>
        c.Rpc("send_to_device", new JsonObject
        {
            ["shop_id"] = shopId, ["device_id"] = deviceId, ["appointment_id"] = appointmentId, ["log_id"] = logId,
        });

    // ---------------- helpers ----------------

    private static string At(DateTimeOffset d) => Uri.EscapeDataString(d.ToString("o"));
    /// <summary>
    /// A DateTime goes through DateTimeOffset, taking the local offset for Local or Unspecified
    /// kind. The overload above writes the round-trip "o" form and escapes it, since a bare + in
    /// the offset would be read as a space in a query string.
    /// </summary>
    private static string At(DateTime d) => At(new DateTimeOffset(d));
    /// <summary>
    /// Serialises with the shared Json.Options, so nested lists such as phones and hours get the
    /// same naming as the rest of the API.
    /// </summary>
    private static JsonNode? Node<T>(T value) => JsonSerializer.SerializeToNode(value, Json.Options);
}
