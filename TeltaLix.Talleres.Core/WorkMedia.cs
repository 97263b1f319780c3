namespace TeltaLix.Talleres.Core;

/// <summary>Los tipos de material (foto, audio o vídeo) que se adjunta al trabajo.</summary>
public static class WorkMedia
{
    /// <summary>El archivo es una imagen.</summary>
    public const string Photo = "photo";

    /// <summary>
    /// Video and Audio are the media values for AddWorkMedia. Photos go through AddWorkPhoto.
    /// </summary>
    public const string Video = "video";

    public const string Audio = "audio";
}
