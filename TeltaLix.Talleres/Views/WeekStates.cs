/*
 * Keeps the user's choice of which appointment states appear in the week view and builds the check
 * boxes that edit it. Only three statuses can be filtered: Shown lets any other status through and
 * hides a listed one unless Prefs.WeekStates contains it. Each toggle updates the set, saves the
 * prefs and calls the caller's changed callback.
 */
using System;
using System.Linq;
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml.Controls;

namespace TeltaLix.Talleres.Views;

public static class WeekStates
{
    private static readonly (string status, string key)[] States =
    {
        ("scheduled", "home.show.scheduled"), ("in_shop", "home.show.inShop"), ("done", "home.show.done"),
    };
    public static bool Shown(Appointment a) => States.All(s => s.status != a.Status) || AppState.Prefs.WeekStates.Contains(a.Status);
    public static StackPanel Build(Action changed)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        foreach (var (status, key) in States)
        {
            var box = new CheckBox
            {
                Content = AppState.T(key),
                IsChecked = AppState.Prefs.WeekStates.Contains(status),
                MinWidth = 0,
            };
            box.Checked += (_, _) => Set(status, true, changed);
            box.Unchecked += (_, _) => Set(status, false, changed);
            panel.Children.Add(box);
        }
        return panel;
    }
    private static void Set(string status, bool on, Action changed)
    {
        var prefs = AppState.Prefs;
        // Removing first keeps a status from being stored twice.
        prefs.WeekStates.Remove(status);
        if (on) prefs.WeekStates.Add(status);
        prefs.Save();
        changed();
    }
}

public sealed record WorkLogTarget(string AppointmentId, string? Focus = null);
