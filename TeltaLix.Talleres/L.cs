using Microsoft.UI.Xaml.Markup;

namespace TeltaLix.Talleres;

/// <summary>`{t:L Key=nav.home}` in XAML; reads the current language at the
/// time the element is created.</summary>
[MarkupExtensionReturnType(ReturnType = typeof(string))]
public sealed class L : MarkupExtension
{
    public string Key { get; set; } = "";

    /// <summary>
    /// Shows the key itself when there is no AppState.S yet or T returns null.
    /// </summary>
    protected override object? ProvideValue() =>
        AppState.S?.T(Key) ?? Key;
}
