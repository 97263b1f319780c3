namespace TeltaLix.Talleres.Views;

/// <summary>Qué acción pidió el usuario en el panel de detalle.</summary>
public enum DetailResult { None, Changed, Edit, OpenClient }
