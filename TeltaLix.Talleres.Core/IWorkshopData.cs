using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TeltaLix.Talleres.Core;

/// <summary>Los datos compartidos del taller.</summary>
public interface IWorkshopData
{
    Task<List<Membership>> MyMemberships();

    Task<List<Appointment>> ListAppointments(string shopId, DateTime from, DateTime to);

    /// <summary>
    /// Returns the appointment id. Both ends and service may be left out.
    /// </summary>
    Task<string> SaveAppointment(string id, string clientVehicleId, string title, string notes, DateTime starts, DateTime? ends, string service = null);

    Task<List<Appointment>> ListClientCancellations(string shopId);

    Task<List<Appointment>> ListInShop(string shopId);

    Task<List<Appointment>> ListHistory(string shopId);

    /// <summary>
    /// Works like ListWork, but for several appointments in one call.
    /// </summary>
    Task<WorkData> ListWorkOf(IReadOnlyList<string> appointmentIds);

    /// <summary>
    /// Marks a cancellation from ListClientCancellations as dealt with.
    /// </summary>
    Task AckCancellation(string id);

    Task<Appointment> GetAppointment(string id);

    /// <summary>El color de cada vehículo, para representarlo en el calendario del taller.</summary>
    Task<Dictionary<string, string>> VehicleColours(string shopId);

    Task<WorkData> ListWork(string appointmentId);

    /// <summary>
    /// Returns the new log id, which the other log calls and AddWorkPhoto/AddWorkMedia take as id
    /// or logId. kind is a WorkKind value.
    /// </summary>
    Task<string> StartWorkLog(string shopId, string appointmentId, string kind, string name = null);

    Task SetWorkLogName(string id, string name);

    Task SetWorkLogNote(string id, string note);

    /// <summary>
    /// Takes the log's photos together with the log, so they are removed along with it.
    /// </summary>
    Task DeleteWorkLog(WorkLog log, IReadOnlyList<WorkPhoto> photos);

    /// <summary>
    /// The full photo and its thumbnail come as separate arrays. taken may be null when the capture
    /// time is unknown.
    /// </summary>
    Task AddWorkPhoto(string shopId, string appointmentId, string logId, byte[] photo, byte[] thumb, DateTimeOffset? taken);

    /// <summary>Añade audio (una nota de voz) o vídeo, con su miniatura y, en el vídeo, su duración.</summary>
    Task AddWorkMedia(string shopId, string appointmentId, string logId, string media, byte[] file, byte[] poster, long durationMs, DateTimeOffset? taken);

    /// <summary>
    /// Takes an id like SetWorkLogNote, but is a separate call from it.
    /// </summary>
    Task SetWorkNote(string id, string note);

    /// <summary>
    /// Takes the whole WorkPhoto rather than only its id.
    /// </summary>
    Task DeleteWorkPhoto(WorkPhoto photo);

    /// <summary>La imagen con la que se representa una foto del trabajo, lista para mostrarse.</summary>
    Task<byte[]> WorkImage(string key);

    /// <summary>Avanza el estado de una cita.</summary>
    Task SetAppointmentStatus(string id, string status);

    /// <summary>Para qué viene el cliente.</summary>
    Task SetAppointmentClaim(string id, string claim);

    Task DeleteAppointment(string id);

    // ===== clientes =====

    /// <summary>Los clientes del taller, con su nombre y su vehículo.</summary>
    Task<List<ShopClient>> ListClients(string shopId);

    /// <summary>Un cliente, con todo lo que no está en la lista: teléfono, correo, localidad y vehículos enteros.</summary>
    Task<ShopClient> GetClient(string shopId, string id);

    /// <summary>Crea un cliente y los vehículos indicados. Devuelve su id.</summary>
    Task<string> CreateClient(string shopId, ClientDraft client, IReadOnlyList<VehicleDraft> vehicles);

    /// <summary>
    /// Changes only the client's own fields. Vehicles go through SaveVehicle and DeleteVehicle.
    /// </summary>
    Task UpdateClient(string id, ClientDraft client);

    Task DeleteClient(string id);

    /// <summary>Crea o actualiza un vehículo del cliente (<c>existingId</c> vacío = alta nueva).</summary>
    Task SaveVehicle(string shopId, string clientId, VehicleDraft vehicle, string existingId);

    Task DeleteVehicle(string id);

    /// <summary>Lo que el cliente marcó como compartido para este vehículo.</summary>
    Task<SharedData> ClientShared(string clientVehicleId);

    // ===== la ficha pública del taller =====

    /// <summary>Las aseguradoras, para declarar cuáles acepta el taller.</summary>
    Task<List<InsurerOption>> Insurers();

    /// <summary>Las marcas, para declarar qué coches trabaja.</summary>
    Task<List<BrandOption>> Brands();

    Task UpdateShop(string shopId, ShopDraft draft);

    /// <summary>
    /// days are the opening days and hours to store for the shop.
    /// </summary>
    Task SaveHours(string shopId, IReadOnlyList<OpeningDay> days);

    Task SavePlace(string shopId, string url);

    /// <summary>
    /// accent and accent2 are the shop's two colours.
    /// </summary>
    Task SaveColors(string shopId, string accent, string accent2);

    /// <summary>Las marcas que el taller declara, y si trabaja otras.</summary>
    Task SaveBrands(string shopId, IReadOnlyList<string> official, bool others);

    /// <summary>
    /// ids are taken from the Insurers list.
    /// </summary>
    Task SaveInsurers(string shopId, IReadOnlyList<string> ids);

    /// <summary>Sube el logo del taller <paramref name="shop"/>.</summary>
    Task UploadLogo(Shop shop, byte[] data, string contentType);

    /// <summary>
    /// Returns a string directly, not a Task, unlike the other members.
    /// </summary>
    string LogoUrl(string path);

    /// <summary>Alta o renombrado del equipo (<see cref="DeviceReport"/>).</summary>
    Task<bool> ReportDevice(DeviceReport r);

    /// <summary>Anuncia esta estación de impresión.</summary>
    Task TouchPrintStation(string shopId, string deviceId, string name);

    /// <summary>La marca de cambios del taller.</summary>
    Task<string> ShopRevision(string shopId);

    /// <summary>Los trabajos esperando imprimir del taller.</summary>
    Task<List<PrintJob>> WaitingPrintJobs(string shopId);

    /// <summary>Toma un trabajo de impresión para este equipo.</summary>
    Task<bool> ClaimPrintJob(string id, string deviceId);

    Task<DevicesData> ListDevices(string shopId);

    Task RenameDevice(string id, string alias);

    Task RemoveDevice(string id);

    Task SignOutDevice(string id);

    /// <summary>Envía a otro equipo del taller el trabajo indicado.</summary>
    Task SendToDevice(string shopId, string deviceId, string appointmentId, string logId);
}
