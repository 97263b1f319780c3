using System;

namespace TeltaLix.Talleres.Controls;

/// <summary>Error al reducir una imagen. <see cref="Unsupported"/> indica que el formato no está soportado.</summary>
public sealed class MediaShrinkException : Exception
{
    public bool Unsupported { get; }
    /// <summary>
    /// Message only mirrors the flag, so branch on Unsupported instead of the text.
    /// </summary>
    public MediaShrinkException(bool unsupported) : base(unsupported ? "unsupported" : "unreadable") { Unsupported = unsupported; }
}
