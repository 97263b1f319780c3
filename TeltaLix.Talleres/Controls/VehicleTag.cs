using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using static TeltaLix.Talleres.Core.ShopColour;

namespace TeltaLix.Talleres.Controls;

public static class VehicleTag
{
    public static SolidColorBrush Brush(Swatch? swatch)
    {
        // Hex is read as "#RRGGBB" after dropping the first character, so "#1E90FF" gives R 0x1E,
        // G 0x90, B 0xFF. The byte casts keep only the low 8 bits of each shift. No swatch gives
        // opaque black.
        var rgb = swatch is null ? 0 : Convert.ToInt32(swatch.Hex[1..], 16);
        return new SolidColorBrush(Windows.UI.Color.FromArgb(255, (byte)(rgb >> 16),
            (byte)(rgb >> 8), (byte)rgb));
    }

    public static StackPanel ColourLine(Swatch swatch) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children =
        {
            new Border
            {
                Width = 12, Height = 12, CornerRadius = new(6),
                Background = Brush(swatch),
                VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = Ui.Brush("ControlStrokeColorDefaultBrush"),
                BorderThickness = new(1),
            },
            Ui.Secondary(swatch.Label
                ?? AppState.T($"native.vehicle.colorFamily{swatch.Family}"), true, false),
        },
    };

    // Plate card and the name beside it read as one tag: the plate column
    // takes its natural width and the label takes the rest. A vehicle with
    // only a make still gets the plate card. The colour line sits between the
    // name and the sub line.
    public static Grid Build(IVehicleLike? v, string? sub = null, string? fallback = null,
        bool copy = false, Swatch? colour = null)
    {
        var g = new Grid { ColumnSpacing = 10, VerticalAlignment = VerticalAlignment.Center };
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        // The plate card comes first -- the searchable handle a bay list is
        // scanned by -- with the model right beside it so the pair reads as one
        // tag. Wrapping it in Copy makes it a one-click copy: mechanics copy the
        // plate a lot when looking it up elsewhere. Copy only the matrícula, never
        // the whole mark.
        if (!string.IsNullOrEmpty(v?.Plate) || !string.IsNullOrEmpty(v?.Brand))
        {
            var card = new PlateView { Plate = v?.Plate, Make = v?.Brand };
            // The copied text has spaces removed and is upper-cased, so "ab 12 cd" copies as
            // "AB12CD". Asking for copy on a vehicle with no plate leaves the card plain.
            g.Children.Add(copy && v?.Plate is { Length: > 0 } plate
                ? Ui.Copy(plate.Replace(" ", "").ToUpperInvariant(), card) : card);
        }

        var name = v is null ? "" : Rules.VehicleName(v);
        var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // With neither a name nor a fallback, the label panel is still added to column 1 but holds
        // only the colour and sub lines.
        if (name.Length > 0 || fallback != null)
            label.Children.Add(copy && name.Length > 0
                ? Ui.Copy(name) : Ui.Text(name.Length > 0 ? name : fallback!));
        if (colour != null) label.Children.Add(ColourLine(colour));
        if (!string.IsNullOrEmpty(sub)) label.Children.Add(Ui.Secondary(sub, true));
        Grid.SetColumn(label, 1);
        g.Children.Add(label);
        return g;
    }
}
