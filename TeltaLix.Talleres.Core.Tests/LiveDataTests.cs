/*
 * Runs LiveData against a CaptiveHandler instead of the network, checking the REST, storage, rpc
 * and function requests it builds and how it reads their answers. The constructor wires a
 * responder that serves canned JSON from rows for GETs and rpc calls, an empty array for other
 * GETs and 201 for writes. It runs under a session for user u1 that is valid for an hour.
 * Requests() and Body(i) read the recorded traffic by position, so each index counts every call
 * made so far in the test, including lookups LiveData makes on its own.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace TeltaLix.Talleres.Core.Tests;

public class LiveDataTests
{
    const string Url = "https://backend.test";

    // Rows by table (or rpc/name, or storage path), answered to every GET and rpc; writes are kept.
    readonly Dictionary<string, string> rows = new();
    readonly CaptiveHandler http;
    readonly LiveData data;

    public LiveDataTests()
    {
        // Keys drop the /rest/v1/ prefix, so table names and rpc/name match directly; storage
        // paths keep the full path.
        http = new CaptiveHandler((req, _) =>
        {
            var path = req.RequestUri!.AbsolutePath;
            var key = path.StartsWith("/rest/v1/") ? path[9..] : path;
            // Canned rows answer a POST only under an rpc/ key, so an insert into a table with
            // rows still gets an empty 201.
            if (rows.TryGetValue(key, out var json) && (req.Method == HttpMethod.Get || key.StartsWith("rpc/")))
                return CaptiveHandler.Json(json);
            return req.Method == HttpMethod.Get ? CaptiveHandler.Json("[]") : new HttpResponseMessage(HttpStatusCode.Created);
        });
        var session = new Session
        {
            AccessToken = "token", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
            User = new AuthUser { Id = "u1" },
        };
        data = new LiveData(new SupabaseClient(Url, "anon", new MemoryStore(session), http));
    }

    /// <summary>
    /// Strips the base URL so assertions read as method plus path and query, already unescaped by
    /// CaptiveHandler.
    /// </summary>
    List<string> Requests() => http.Sent.Select(s => $"{s.Method} {s.Url[Url.Length..]}").ToList();
    JsonNode Body(int i) => JsonNode.Parse(http.Sent[i].Body)!;
    /// <summary>
    /// Formats a local time as ISO 8601 with its offset, the form LiveData is expected to put into
    /// date filters.
    /// </summary>
    static string At(DateTime d) => new DateTimeOffset(d).ToString("o");

    [Fact]
    public async Task MembershipsAndAppointmentsComeNestedAndFilteredByDate()
    {
        // Memberships come back with their shop nested in a single request, filtered by the
        // session's user id.
        rows["memberships"] = """[{"id":"m1","status":"approved","setup_done_at":"2026-12-01T10:00:00Z","shop":{"id":"s1","name":"Taller","accent2_color":"#112233","opening_hours":[{"day":1,"open":"08:00","close":"18:00"}]}}]""";
        rows["appointments"] = """[{"id":"a1","shop_id":"s1","status":"scheduled","title":"Frenos","starts_at":"2026-12-09T12:00:00-03:00","requested_date":"2026-12-10","client":{"id":"c1","name":"Ana"},"vehicle":{"id":"cv1","plate":"SBC 1234","brand":"Fiat","year":2010}}]""";

        var m = Assert.Single(await data.MyMemberships());
        Assert.Equal(("approved", "s1", "#112233", "18:00"), (m.Status, m.Shop!.Id, m.Shop.Accent2Color, m.Shop.OpeningHours![0].Close));
        Assert.Contains("&user_id=eq.u1", Requests()[0]);

        var from = new DateTime(2026, 12, 7);
        var a = Assert.Single(await data.ListAppointments("s1", from, from.AddDays(7)));
        Assert.Equal(("Ana", "SBC 1234", 2010, new DateOnly(2026, 12, 10)), (a.Client!.Name, a.Vehicle!.Plate, a.Vehicle.Year, a.RequestedDate));
        var query = Requests()[1];
        Assert.Contains("client:shop_clients!client_id(", query);
        // The date filter keeps visits that are not cancelled, start before the range's end and
        // either end on or after its start or match a further branch; only the opening of that
        // or(...) clause is checked.
        Assert.Contains($"and(status.neq.cancelled,starts_at.lt.{At(from.AddDays(7))},or(ends_at.gte.{At(from)},", query);

        // GetAppointment is the third request and filters by id.
        Assert.Equal("a1", (await data.GetAppointment("a1"))!.Id);
        Assert.EndsWith("&id=eq.a1", Requests()[2]);
    }

    [Fact]
    public async Task ANewVisitTakesTheVehiclesOwnerAndShop()
    {
        // A new visit first looks up the client vehicle to learn its linked vehicle, owner and
        // shop, so the insert is the second request, Body(1).
        rows["client_vehicles"] = """[{"vehicle_id":"app-v","client_id":"c1","client":{"shop_id":"s1"}}]""";
        var at = new DateTime(2026, 12, 9, 10, 0, 0);

        // A blank note is stored as null and no end is passed; the local start must arrive with
        // its offset.
        var id = await data.SaveAppointment(null!, "cv1", "Frenos", " ", at, null, "mechanical");
        var row = Body(1);
        Assert.Equal((id, "s1", "c1", "cv1", "app-v", "scheduled"), ((string)row["id"]!, (string)row["shop_id"]!,
            (string)row["client_id"]!, (string)row["client_vehicle_id"]!, (string)row["vehicle_id"]!, (string)row["status"]!));
        Assert.Null(row["notes"]);
        Assert.Equal(new DateTimeOffset(at), row["starts_at"]!.GetValue<DateTimeOffset>());

        // Editing an existing id sends two PATCHes, the first matching the visit only while its
        // status is requested and the second by id alone. The edit's body carries no service
        // value.
        Assert.Equal("a9", await data.SaveAppointment("a9", "cv1", "Frenos", "ok", at, at.AddHours(1)));
        Assert.Equal(["PATCH /rest/v1/appointments?id=eq.a9&status=eq.requested", "PATCH /rest/v1/appointments?id=eq.a9"], Requests()[2..]);
        Assert.Null(Body(3)["service"]);
    }

    [Fact]
    public async Task InShopAndHistoryLists()
    {
        // Stages arrive embedded in each visit, newest first per stages.order; StageCount counts
        // them.
        rows["appointments"] = """[{"id":"a1","status":"in_shop","title":"Chapa","stages":[{"name":null,"kind":"final","area":"body"},{"name":"Desarme","kind":"progress"}]}]""";

        var a = Assert.Single(await data.ListInShop("s1"));
        Assert.Equal(2, a.StageCount);
        Assert.Equal(("final", "body"), (a.Stages![0].Kind, a.Stages[0].Area));
        Assert.Contains(",stages:work_logs(name,kind,area)&shop_id=eq.s1&status=eq.in_shop&order=starts_at&stages.order=created_at.desc", Requests()[0]);

        await data.ListHistory("s1");
        // History takes both in-shop and done visits, newest start first.
        Assert.EndsWith("&shop_id=eq.s1&status=in.(in_shop,done)&order=starts_at.desc", Requests()[1]);

        // Moving a visit in PATCHes the status and then sends a second PATCH guarded by
        // starts_at=gt. to restart a visit booked for later. Done makes one more request, so five
        // in all.
        await data.SetAppointmentStatus("a1", AppointmentStatus.InShop);
        Assert.Equal("in_shop", (string)Body(2)["status"]!);
        Assert.StartsWith("PATCH /rest/v1/appointments?id=eq.a1&starts_at=gt.", Requests()[3]);
        await data.SetAppointmentStatus("a1", AppointmentStatus.Done);
        Assert.Equal(5, http.Sent.Count);   // only an early move-in restarts the clock
    }

    [Fact]
    public async Task WorkLogsAndMediaKeepTheirStorageFiles()
    {
        // A photo uploads the full image, then the thumbnail at ThumbOf's path, then inserts the
        // row, so the row is Body(2). Its path is shop/visit/uuid.jpg.
        await data.AddWorkPhoto("s1", "a1", "w1", [1], [2], null);
        var photo = (string)Body(2)["path"]!;
        Assert.Matches("^s1/a1/[0-9a-f-]{36}\\.jpg$", photo);
        Assert.Equal([$"POST /storage/v1/object/work-media/{photo}", $"POST /storage/v1/object/work-media/{Rules.ThumbOf(photo)}",
            "POST /rest/v1/work_photos"], Requests());
        Assert.Equal(("w1", "photo"), ((string)Body(2)["log_id"]!, (string)Body(2)["media"]!));

        // A video uploads the file, a poster at PosterOf and then the row (requests 3 to 5),
        // keeping duration_ms; a voice note uploads just the file and the row, requests 6 and 7.
        await data.AddWorkMedia("s1", "a1", "w1", WorkMedia.Video, [1], [2], 24000, null);
        var video = (string)Body(5)["path"]!;
        Assert.EndsWith(".mp4", video);
        Assert.Equal($"POST /storage/v1/object/work-media/{Rules.PosterOf(video)}", Requests()[4]);
        Assert.Equal(24000, (long)Body(5)["duration_ms"]!);
        await data.AddWorkMedia("s1", "a1", "w1", WorkMedia.Audio, [1], null, 41000, null);
        Assert.EndsWith(".m4a", (string)Body(7)["path"]!);   // no poster for a voice note

        // Clearing Sent restarts the indexes for the delete.
        http.Sent.Clear();
        var shot = new WorkPhoto { Id = "p1", LogId = "w1", Path = "s1/a1/p1.jpg" };
        // Deleting a log removes its storage files first, one DELETE per file from FilesOf, each
        // naming its path in prefixes. Then it deletes the photo rows and the log itself.
        await data.DeleteWorkLog(new WorkLog { Id = "w1" }, [shot]);
        Assert.Equal(["DELETE /storage/v1/object/work-media", "DELETE /storage/v1/object/work-media",
            "DELETE /rest/v1/work_photos?log_id=eq.w1", "DELETE /rest/v1/work_logs?id=eq.w1"], Requests());
        Assert.Equal(["s1/a1/p1.jpg", "s1/a1/p1_thumb.jpg"], http.Sent.Take(2).Select(s => (string)JsonNode.Parse(s.Body)!["prefixes"]![0]!));

        // Images are fetched from the authenticated storage route, which the responder keys by its
        // full path.
        rows["/storage/v1/object/authenticated/work-media/s1/a1/p1_thumb.jpg"] = "jpeg";
        Assert.Equal("jpeg", Encoding.UTF8.GetString(await data.WorkImage("s1/a1/p1_thumb.jpg")));

        // ListWork reads logs and then fetches all photos of the same appointments in one query,
        // mapping media, step, pin and duration.
        rows["work_logs"] = """[{"id":"w1","kind":"progress","appointment_id":"a1","created_at":"2026-12-09T10:00:00Z"}]""";
        rows["work_photos"] = """[{"id":"p1","log_id":"w1","path":"s1/a1/p1.mp4","media":"video","step":"right","detail":true,"pin_x":0.4,"duration_ms":18000}]""";
        var work = await data.ListWork("a1");
        Assert.Equal(("w1", "video", 18000L, 0.4), (work.Logs[0].Id, work.Photos[0].Media, work.Photos[0].DurationMs, work.Photos[0].PinX));
        Assert.EndsWith("work_photos?appointment_id=in.(a1)&order=created_at", Requests()[^1]);
    }

    [Fact]
    public async Task ClientsAndVehiclesSaveWhatTheFormsSend()
    {
        // The client row, normalised as in the form with blank notes as null, is the first
        // request. Every filled vehicle goes as one array in the second, and the empty draft is
        // dropped.
        var id = await data.CreateClient("s1",
            new ClientDraft { Name = " Pedro ", Document = "1.234.567-2", Phone = "099 111 222", Email = "P@Mail.Example", Notes = " " },
            [new VehicleDraft { Plate = "sbc 9999", Brand = "vw", Year = "2015", InsurerId = "bse" }, new VehicleDraft()]);
        var client = Body(0);
        Assert.Equal((id, "s1", "Pedro", "1234567-2", "+59899111222", "p@mail.example"), ((string)client["id"]!,
            (string)client["shop_id"]!, (string)client["name"]!, (string)client["document"]!, (string)client["phone"]!, (string)client["email"]!));
        Assert.Null(client["notes"]);
        var vehicle = Assert.Single(Body(1).AsArray())!;
        Assert.Equal((id, "SBC 9999", "Volkswagen", 2015, "bse"), ((string)vehicle["client_id"]!, (string)vehicle["plate"]!,
            (string)vehicle["brand"]!, (int)vehicle["year"]!, (string)vehicle["insurer_id"]!));

        // With an id SaveVehicle PATCHes that row and without one it POSTs a new vehicle.
        // DeleteVehicle is a PATCH setting deleted, and the client list filters those vehicles
        // out.
        await data.SaveVehicle("s1", id, new VehicleDraft { Plate = "abc123" }, "v7");
        await data.SaveVehicle("s1", id, new VehicleDraft { Plate = "abc124" }, null);
        await data.DeleteVehicle("v7");
        Assert.Equal(["PATCH /rest/v1/client_vehicles?id=eq.v7", "POST /rest/v1/client_vehicles", "PATCH /rest/v1/client_vehicles?id=eq.v7"], Requests()[2..]);
        Assert.Null(Body(2)["client_id"]);   // an edit leaves the owner and the app link alone
        Assert.Equal("ABC124", (string)Body(3)["plate"]!);
        Assert.True((bool)Body(4)["deleted"]!);

        rows["shop_clients"] = """[{"id":"c1","name":"Ana","vehicles":[{"id":"v1","client_id":"c1","plate":"SBD 9087","engine_cc":1600}]}]""";
        var listed = Assert.Single(await data.ListClients("s1"));
        Assert.Equal(1600, listed.Vehicles[0].EngineCc);
        Assert.Contains("vehicles:client_vehicles(*)&vehicles.deleted=is.false&shop_id=eq.s1&order=name", Requests()[^1]);
    }

    [Fact]
    public async Task TheShopsPublicCard()
    {
        // Shop details are PATCHed by id; phones are stored as a list of objects carrying the
        // E.164 form.
        await data.UpdateShop("s1", new ShopDraft { Name = " Taller ", Phone = "2309 1234", Services = ["tires"] });
        Assert.Equal("PATCH /rest/v1/shops?id=eq.s1", Requests()[0]);
        Assert.Equal(("Taller", "+59823091234", "tires"), ((string)Body(0)["name"]!, (string)Body(0)["phones"]![0]!["e164"]!, (string)Body(0)["services"]![0]!));

        // Days are sorted by number, and missing times default to 08:00 and 18:00; an empty plan
        // clears the column to null.
        await data.SaveHours("s1", [new OpeningDay { Day = 3 }, new OpeningDay { Day = 1, Close = "12:00" }]);
        Assert.Equal("""[{"day":1,"open":"08:00","close":"12:00"},{"day":3,"open":"08:00","close":"18:00"}]""", Body(1)["opening_hours"]!.ToJsonString());
        await data.SaveHours("s1", []);
        Assert.Null(Body(2)["opening_hours"]);

        // The trimmed maps link is stored with the coordinates read from it; an empty link clears
        // it.
        await data.SavePlace("s1", " https://www.google.com/maps/@-34.9011,-56.1645,15z ");
        Assert.Equal(("https://www.google.com/maps/@-34.9011,-56.1645,15z", -34.9011), ((string)Body(3)["maps_url"]!, (double)Body(3)["latitude"]!));
        await data.SavePlace("s1", "");
        Assert.Null(Body(4)["maps_url"]);

        await data.SaveColors("s1", "#0b5cad", null);
        await data.SaveBrands("s1", ["Fiat"], true);
        await data.SaveInsurers("s1", ["bse", "sura"]);
        // Each save sends only its own columns; a missing second color is written as an explicit
        // null.
        Assert.Equal("""{"accent_color":"#0b5cad","accent2_color":null}""", Body(5).ToJsonString());
        Assert.Equal("""{"official_brands":["Fiat"],"all_brands":true}""", Body(6).ToJsonString());
        Assert.Equal("""{"insurer_ids":["bse","sura"]}""", Body(7).ToJsonString());

        // The logo uploads to shop-logos under the shop id with a 32-hex name and the png
        // extension (request 8), and its path is then PATCHed onto the shop (request 9). LogoUrl
        // builds the public URL and gives null for no path.
        await data.UploadLogo(new Shop { Id = "s1" }, [1, 2], "image/png");
        var logo = (string)Body(9)["logo_path"]!;
        Assert.Matches("^s1/[0-9a-f]{32}\\.png$", logo);
        Assert.Equal($"POST /storage/v1/object/shop-logos/{logo}", Requests()[8]);
        Assert.Equal($"{Url}/storage/v1/object/public/shop-logos/{logo}", data.LogoUrl(logo));
        Assert.Null(data.LogoUrl(null!));
    }

    [Fact]
    public async Task DevicesStationsAndPrintJobs()
    {
        rows["shop_devices"] = """[{"id":"d1","alias":"Tablet","platform":"android","seen_at":"2026-12-09T10:00:00Z"}]""";
        rows["print_stations"] = """[{"id":"p1","name":"Recepción","seen_at":"2026-12-09T10:00:00Z"}]""";
        rows["shops"] = """[{"revision":42}]""";
        rows["print_jobs"] = """[{"id":"j1","appointment_id":"a1","kind":"intake"}]""";
        // The rpc answers with a bare true, which ClaimPrintJob returns.
        rows["rpc/claim_print_job"] = "true";

        var devices = await data.ListDevices("s1");
        Assert.Equal(("Tablet", "Recepción"), (devices.Devices[0].Alias, devices.Stations![0].Name));
        // The revision is returned as text, read with a select of that single column.
        Assert.Equal("42", await data.ShopRevision("s1"));
        Assert.EndsWith("shops?select=revision&id=eq.s1", Requests()[^1]);
        Assert.Equal("a1", Assert.Single(await data.WaitingPrintJobs("s1")).AppointmentId);
        Assert.True(await data.ClaimPrintJob("j1", "pc"));
        Assert.Equal(("j1", "pc"), ((string)Body(4)["job_id"]!, (string)Body(4)["device_id"]!));

        // The device report is a PUT to a function carrying the session token as bearer; the
        // responder's 201 comes back as true.
        Assert.True(await data.ReportDevice(new DeviceReport("Windows 11", "Latitude", "1.0", "UY", "es", "dark", "system", true)));
        Assert.Equal(("PUT /functions/v1/me/device", "token"), (Requests()[^1], http.Sent[^1].Bearer));
        Assert.Equal(("1.0", "system", true), ((string)Body(5)["app_version"]!, (string)Body(5)["theme_source"]!, (bool)Body(5)["first"]!));

        await data.SignOutDevice("d1");
        await data.RenameDevice("d1", " Caja ");
        // Sign-out and rename each make one request; the new alias is trimmed.
        Assert.Equal("Caja", (string)Body(7)["alias"]!);
    }

    [Fact]
    public async Task AKnownStationIsRefreshedNotAddedAgain()
    {
        // Every POST fails with the unique-violation code 23505 and other methods succeed, as when
        // the station row already exists.
        var known = new CaptiveHandler((req, _) => req.Method == HttpMethod.Post
            ? CaptiveHandler.Json("""{"code":"23505","message":"duplicate key value"}""", HttpStatusCode.Conflict)
            : new HttpResponseMessage(HttpStatusCode.NoContent));
        // After the failed insert, TouchPrintStation PATCHes the existing row by id, carrying the
        // new name, as the second request.
        await new LiveData(new SupabaseClient(Url, "anon", new MemoryStore(), known)).TouchPrintStation("s1", "pc1", "PC");
        Assert.Equal("/rest/v1/print_stations?id=eq.pc1", new Uri(known.Sent[1].Url).PathAndQuery);
        Assert.Equal("PC", (string)JsonNode.Parse(known.Sent[1].Body)!["name"]!);
    }

    [Fact]
    public async Task APostgrestErrorSurfacesAsApiException()
    {
        var failing = new CaptiveHandler((_, _) => CaptiveHandler.Json(
            """{"code":"PGRST000","message":"Too many requests, slow down"}""", HttpStatusCode.ServiceUnavailable));
        // A 503 with a PostgREST error body surfaces as ApiException holding the status and the
        // body's code.
        var x = await Assert.ThrowsAsync<ApiException>(() =>
            new LiveData(new SupabaseClient(Url, "anon", new MemoryStore(), failing)).ListHistory("s1"));
        Assert.Equal((503, "PGRST000"), (x.Status, x.Code));
        Assert.Equal("workshop.error.tooMany", ErrorKeys.Of(x));
    }
}
