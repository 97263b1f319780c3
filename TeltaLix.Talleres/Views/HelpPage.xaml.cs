/*
 * Builds the help index in code: a section title, one clickable card per topic, then a link that
 * opens the help on the web. Each topic id forms the localization keys manual.{id}.title and
 * manual.{id}.lead. It is also the tema query value for a 900 by 900 intake window.
 */
using TeltaLix.Talleres.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TeltaLix.Talleres.Views;

/// Índice de la ayuda integrada.
public sealed partial class HelpPage : Page
{
    /// <summary>
    /// Array order sets card order. Each id must have matching manual.* strings.
    /// </summary>
    private static readonly (string Id, string Glyph)[] Topics =
    {
        ("start", "\uE768"), ("home", "\uE80F"), ("agenda", "\uE787"), ("inShop", "\uE804"),
        ("settings", "\uE713"), ("clients", "\uE716"), ("newClient", "\uE8FA"), ("batch", "\uE898"),
        ("workLog", "\uE722"), ("history", "\uE81C"), ("devices", "\uE8EA"),
        ("printOrder", "\uE749"), ("phoneApp", "\uE8EA"), ("inspector", "\uE722"), ("windowsUpdate", "\uE896"),
    };

    public HelpPage()
    {
        InitializeComponent(); var s = AppState.S;
        Body.Children.Add(new TextBlock { Text = s.T("manual.section"), Style = Ui.Style("SectionTitleStyle"), Margin = new(1, 8, 0, 8) });
        foreach (var (id, glyph) in Topics)
        {
            var card = new CommunityToolkit.WinUI.Controls.SettingsCard
            {
                Header = s.T($"manual.{id}.title"), Description = s.T($"manual.{id}.lead"),
                HeaderIcon = new FontIcon { Glyph = glyph }, IsClickEnabled = true,
            };
            // The foreach variable is fresh per iteration, so each handler opens its own topic.
            card.Click += (_, _) => IntakeWindow.ShowPage(
                $"/taller/ayuda?tema={id}", s.T("manual.title"), 900, 900);
            Body.Children.Add(card);
        }
        var web = new HyperlinkButton { Content = s.T("windows.openWeb"), Margin = new(-12, 12, 0, 0) };
        // Opens the help index page as a whole rather than a single topic.
        web.Click += (_, _) => AppState.Open(AppState.Web("/taller/ayuda"));
        Body.Children.Add(web);
    }
}
