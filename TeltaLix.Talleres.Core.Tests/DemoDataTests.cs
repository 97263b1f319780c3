/*
 * Drives DemoData, the in-memory backend, end to end. Each test starts from a fresh instance and
 * uses the first membership's shop. It then creates, books, moves, deletes and logs work through
 * the same calls LiveData exposes, and checks the lists that read the results back.
 */
namespace TeltaLix.Talleres.Core.Tests;

public class DemoDataTests
{
    [Fact]
    public async Task ANewClientIsBookedMovedInAndFoundInTheShopAndHistory()
    {
        var demo = new DemoData();
        var shop = (await demo.MyMemberships())[0].Shop!.Id;

        // The draft carries padding, dots, a local phone and a mixed-case email; the empty second
        // vehicle draft must be dropped, which Assert.Single below checks.
        var id = await demo.CreateClient(shop,
            new ClientDraft { Name = " Pedro Gómez ", Document = "1.234.567-2", Phone = "099 111 222", Email = "Pedro@Mail.Example" },
            [new VehicleDraft { Plate = "sbc 9999", Brand = "vw", Model = "Gol", Year = "2015" }, new VehicleDraft()]);
        var client = (await demo.GetClient(shop, id))!;
        // Expected normalisation: the name is trimmed, the document loses its dots, the phone
        // gains the +598 prefix in E.164 form and the email is lowercased.
        Assert.Equal(("Pedro Gómez", "1234567-2", "+59899111222", "pedro@mail.example"),
            (client.Name, client.Document, client.Phone, client.Email));
        var vehicle = Assert.Single(client.Vehicles);
        // The plate is uppercased, the make alias is expanded to the full make name and the year
        // text is parsed to a number.
        Assert.Equal(("SBC 9999", "Volkswagen", 2015), (vehicle.Plate, vehicle.Brand, vehicle.Year));

        var at = DemoData.Now.AddHours(1);
        var visit = await demo.SaveAppointment(null, vehicle.Id, "Frenos", "", at, at.AddHours(2));
        Assert.Contains(await demo.ListAppointments(shop, at.Date, at.Date.AddDays(1)), a => a.Id == visit);

        await demo.SetAppointmentStatus(visit, AppointmentStatus.InShop);
        var inShop = Assert.Single(await demo.ListInShop(shop), a => a.Id == visit);
        Assert.Equal(DemoData.Now, inShop.Starts);   // moved in early: it starts now
        Assert.Equal("SBC 9999", inShop.Vehicle!.Plate);
        Assert.Contains(await demo.ListHistory(shop), a => a.Id == visit);
    }

    [Fact]
    public async Task AStageOrBookingMadeAfterADeleteGetsAnIdOfItsOwn()
    {
        var demo = new DemoData();
        var shop = (await demo.MyMemberships())[0].Shop!.Id;
        // MinValue to MaxValue lists every seeded visit; the test needs at least two, since it
        // deletes the first and books on the second's vehicle.
        var visits = await demo.ListAppointments(shop, DateTime.MinValue, DateTime.MaxValue);

        await demo.DeleteAppointment(visits[0].Id);
        var at = DemoData.Now.AddHours(1);
        var visit = await demo.SaveAppointment(null, visits[1].ClientVehicleId!, "Nueva visita", "", at, at.AddHours(1));
        // If the new visit reused the deleted visit's id, claim S-42 would show on another visit
        // too; the DoesNotContain check below catches that.
        await demo.SetAppointmentClaim(visit, "S-42");
        var saved = (await demo.GetAppointment(visit))!;
        Assert.Equal(("Nueva visita", "S-42"), (saved.Title, saved.ClaimNumber));
        // others holds the ids that survived the delete, so their work logs can be counted before
        // and after.
        var others = visits.Skip(1).Select(a => a.Id).ToList();
        Assert.DoesNotContain(await demo.ListAppointments(shop, DateTime.MinValue, DateTime.MaxValue),
            a => a.Id != visit && a.ClaimNumber == "S-42");

        // One stage of a surviving visit is deleted and then a stage is started on the new visit.
        // A reused log id would make the others keep their count or gain the new note, so the test
        // expects exactly one fewer and no such note.
        var stages = (await demo.ListWorkOf(others)).Logs;
        await demo.DeleteWorkLog(stages[0], []);
        var stage = await demo.StartWorkLog(shop, visit, "progress", "Diagnóstico");
        await demo.SetWorkLogNote(stage, "Sin novedades");
        Assert.Equal("Sin novedades", Assert.Single((await demo.ListWork(visit)).Logs).Note);
        var left = (await demo.ListWorkOf(others)).Logs;
        Assert.Equal(stages.Count - 1, left.Count);
        Assert.DoesNotContain(left, l => l.Note == "Sin novedades");
    }
}
