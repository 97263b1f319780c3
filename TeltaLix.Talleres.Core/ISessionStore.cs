namespace TeltaLix.Talleres.Core;

/// <summary>Guardados de la sesión: localStorage sólo en el navegador; en las apps de escritorio un archivo.</summary>
public interface ISessionStore
{
    /// <summary>
    /// Neither Load nor Save takes a key, so each store holds a single session.
    /// </summary>
    Session Load();

    void Save(Session session);
}
