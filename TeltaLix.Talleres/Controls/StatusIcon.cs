using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace TeltaLix.Talleres.Controls;

/// <summary>
/// This computer's own place among the shop's devices: whether it is working as the shop's print
/// station, as an icon with a tooltip.
/// </summary>
public sealed class StatusIcon : UserControl
{
    public StatusIcon()
    {
        IsTabStop = false;
        // Show runs again on every Loaded, so the icon reflects the station state each time the
        // control re-enters the tree. The constructor call covers the state before the first load.
        Loaded += (_, _) => Show();
        Show();
    }

    private void Show()
    {
        var on = PrintStation.Running;
        var icon = Ui.Icon("\uE770", 18);
        icon.Foreground = Ui.Brush(on ? "AccentTextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush");
        icon.VerticalAlignment = VerticalAlignment.Center;
        Content = icon;
        var text = AppState.T(on ? "devices.station.on" : "devices.station.off");
        ToolTipService.SetToolTip(this, text);
        AutomationProperties.SetName(this, text);
    }
}
