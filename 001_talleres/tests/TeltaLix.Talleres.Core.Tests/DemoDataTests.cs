namespace TeltaLix.Talleres.Core.Tests;

public class DemoDataTests
{
    [Fact]
    public async Task ANewClientIsBookedMovedInAndFoundInTheShopAndHistory()
    {
        var demo = new DemoData();
        var shop = (await demo.MyMemberships())[0].Shop!.Id;

        var id = await demo.CreateClient(shop,
            new ClientDraft { Name = " Pedro Gómez ", Document = "1.234.567-2", Phone = "099 111 222", Email = "Pedro@Mail.Example" },
            [new VehicleDraft { Plate = "sbc 9999", Brand = "vw", Model = "Gol", Year = "2015" }, new VehicleDraft()]);
        var client = (await demo.GetClient(shop, id))!;
        Assert.Equal(("Pedro Gómez", "1234567-2", "+59899111222", "pedro@mail.example"),
            (client.Name, client.Document, client.Phone, client.Email));
        var vehicle = Assert.Single(client.Vehicles);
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
}
