using System;
using System.Threading.Tasks;

namespace TeltaLix.Talleres.Core;

/// <summary>Acceso a la cuenta del taller (correo + contraseña).</summary>
public interface IWorkshopAuth
{
    /// <summary>El id del usuario conectado, o null si no hay sesión.</summary>
    string UserId { get; }

    /// <summary>El correo del usuario conectado, o null.</summary>
    string Email { get; }

    /// <summary>Recupera la sesión guardada (al arrancar). true si quedó conectado.</summary>
    Task<bool> Restore();

    /// <summary>
    /// Sends the code that VerifyCode later checks. Call VerifyCode with the same email and that
    /// code to finish signing in or to create the account.
    /// </summary>
    Task SendCode(string email);

    /// <summary>El código del correo: si no existe el usuario se crea. Deja sesión iniciada.</summary>
    Task VerifyCode(string email, string code);

    /// <summary>Entrar con correo y contraseña. Falla si la contraseña no coincide o no la tiene definida.</summary>
    Task SignInWithPassword(string email, string password);

    /// <summary>Define (o cambia) la contraseña de la cuenta que esté conectada.</summary>
    Task SetPassword(string password);

    /// <summary>Cierra la sesión.</summary>
    Task SignOut();

    /// <summary>Se dispara cuando la sesión vuelve a quedar cerrada.</summary>
    event Action? SignedOut;

    /// <summary>Los datos de autenticación de la sesión web.</summary>
    Task<string> WebSession();
}
