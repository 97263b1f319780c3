using TeltaLix.Talleres.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Text;

namespace TeltaLix.Talleres.Controls;

public static class Ui
{
    public static Style Style(string key) => (Style)Application.Current.Resources[key];

    public static FontIcon Icon(string glyph, double size = 16) => new() { Glyph = glyph, FontSize = size };

    public static TextBlock Text(string text, string style = "BodyTextBlockStyle",
        bool wrap = true, bool secondary = false, bool bold = false)
    {
        var block = new TextBlock
        {
            Text = text,
            Style = Style(style),
            TextWrapping = wrap ? TextWrapping.WrapWholeWords : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        if (secondary) block.Foreground = Brush("TextFillColorSecondaryBrush");
        if (bold) block.FontWeight = Semibold;
        return block;
    }

    // Secondary text by default; secondary: false keeps its size in the primary colour.
    public static TextBlock Secondary(string text, bool caption = false,
        bool wrap = true, bool secondary = true, bool medium = false, bool center = false, bool tiny = false)
    {
        // Either caption or tiny selects the caption style; tiny also forces 11 px.
        var block = Text(text, caption || tiny ? "SecondaryCaptionStyle" : "SecondaryTextStyle", wrap);
        if (!secondary) block.Foreground = Brush("TextFillColorPrimaryBrush");
        if (medium) block.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        if (center)
        {
            block.HorizontalAlignment = HorizontalAlignment.Center;
            block.TextAlignment = TextAlignment.Center;
        }
        if (tiny) block.FontSize = 11;
        return block;
    }

    public static TextBlock Strong(string text, bool wrap = false) =>
        Text(text, "BodyStrongTextBlockStyle", wrap);

    /// <summary>
    /// An empty value shows the translated "empty" text. A given valueElement replaces the value
    /// text entirely.
    /// </summary>
    public static StackPanel Field(string label, string value,
        UIElement? valueElement = null) => new()
    {
        Spacing = 2,
        Children =
        {
            Secondary(label, caption: true),
            valueElement ?? Text(value.Length == 0 ? AppState.T("common.empty") : value),
        },
    };

    // Tapping copy must not grab neighbouring text; these fields copy alone.
    public static Button Copy(string text, UIElement? content = null)
    {
        var button = new Button
        {
            Content = content ?? Text(text),
            Style = Style("CopyButtonStyle"),
        };
        // The accessible name includes the text, so a screen reader announces what will be copied
        // and not only "copy".
        ToolTipService.SetToolTip(button, AppState.T("workshop.copy"));
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button,
            AppState.T("workshop.copy") + ": " + text);
        button.Click += (_, _) => CopyText(button, text);
        return button;
    }

    // A confirmation that the value actually went to the clipboard, because
    // it is the whole reason to tap copy -- a silent copy reads as a crash.
    public static void CopyText(FrameworkElement from, string text)
    {
        // Blank text copies nothing and shows no confirmation.
        if (string.IsNullOrWhiteSpace(text)) return;
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        var flyout = new Flyout
        {
            Content = new TextBlock { Text = AppState.T("workshop.copied") },
            Placement = FlyoutPlacementMode.Top,
        };
        flyout.ShowAt(from);
        // The flyout hides itself after 1.2 s. The one-shot timer runs on the element's dispatcher
        // queue, so Hide is called on the UI thread.
        var timer = from.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(1200);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => flyout.Hide();
        timer.Start();
    }

    // A field the mechanic reads back -- a licence plate, a phone number --
    // shows its value as a copy button. No button when there is nothing to
    // copy.
    public static StackPanel CopyField(string label, string value) =>
        value.Length == 0 ? Field(label, value, null) : Field(label, value, Copy(value));

    // A thin elevated surface is the recurring device for the events that need
    // attention and the little facts around a work order. The style's padding
    // stays unless one is given.
    public static Border Card(UIElement child, Thickness? padding = null)
    {
        var border = new Border
        {
            Style = Style("CardStyle"),
            Child = child,
        };
        if (padding.HasValue)
            border.Padding = padding.Value;
        return border;
    }

    /// <summary>
    /// Open and not closable, so the message stays until the element is removed.
    /// </summary>
    public static InfoBar Error(string message) => new()
    {
        Severity = InfoBarSeverity.Error,
        Message = message,
        IsOpen = true,
        IsClosable = false,
    };

    // The event's surface carries its state; any other status reads as
    // scheduled.
    public static Style EventStyle(string status) => Style(status switch
    {
        "in_shop" => "EventInShopStyle",
        "done" => "EventDoneStyle",
        "requested" => "EventRequestedStyle",
        _ => "EventScheduledStyle",
    });

    // Every modal here is a ContentDialog presented in the main window's tree,
    // with the window's theme and the app's language.
    public static ContentDialog Dialog(string title, UIElement content, string? primary,
        string close, string? secondary = null, double width = 560)
    {
        // A WinUI ContentDialog needs a XamlRoot to show. Theme and language are set explicitly
        // from the main window and the app strings.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new(0, 0, 12, 0),
            },
            CloseButtonText = close,
            DefaultButton = primary is null ? ContentDialogButton.Close : ContentDialogButton.Primary,
            XamlRoot = MainWindow.Current.Content.XamlRoot,
            Style = Style("DefaultContentDialogStyle"),
            RequestedTheme = MainWindow.Current.Theme,
            Language = AppState.S.Culture.Name,
        };
        if (primary is not null) dialog.PrimaryButtonText = primary;
        if (secondary is not null) dialog.SecondaryButtonText = secondary;
        // The minimum never exceeds the maximum, so a narrow dialog stays narrow.
        dialog.Resources["ContentDialogMaxWidth"] = width + 84;
        // Width 560 gives a max of 644 and a min of 548. Width 400 gives 484 for both.
        dialog.Resources["ContentDialogMinWidth"] = Math.Min(width + 84, 548);
        // The content is fixed at width so the dialog sizes around it. Content that is not a
        // FrameworkElement keeps its own width.
        if (content is FrameworkElement element)
            element.Width = width;
        return dialog;
    }

    public static async Task<bool> Confirm(string title, string message, string verb)
    {
        var dialog = Dialog(title, Text(message), verb,
            AppState.T("workshop.cancel"), width: 400);
        // Cancel is the default, so pressing Enter dismisses the dialog instead of confirming.
        dialog.DefaultButton = ContentDialogButton.Close;
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    // What has to run is the page's to say: it knows which record, which fields
    // and where the saved screen goes. Everything that follows is identical on
    // every screen that saves.
    public static void OnPrimary(ContentDialog d, InfoBar bar, Func<Task> work)
    {
        d.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral holds the dialog open while work runs. Completing it in finally
            // releases it on success and failure alike.
            var deferral = args.GetDeferral();
            // A previous error is cleared before each retry.
            bar.IsOpen = false;
            try { await work(); }
            catch (Exception ex)
            {
                // On failure the dialog stays open with the error shown, so the user can correct
                // and retry. On success it closes.
                args.Cancel = true;
                bar.Message = AppState.T(ErrorKeys.Of(ex));
                bar.IsOpen = true;
                Log.Write("save: " + ex.Message);
            }
            finally { deferral.Complete(); }
        };
    }

    // A dialog that can fail carries an error bar that stays closed until a
    // message lands in it.
    public static InfoBar HiddenError() => new()
    {
        Severity = InfoBarSeverity.Error,
        IsOpen = false,
        IsClosable = false,
    };

    // One input looks identical whether it carries 200 characters of name or
    // a short plate, so the cap is what says which field the mechanic is in.
    public static TextBox Box(string header, string value, int max = 200,
        InputScopeNameValue? scope = null)
    {
        var box = new TextBox { Header = header, Text = value, MaxLength = max };
        if (scope != null)
            box.InputScope = new InputScope { Names = { new InputScopeName(scope.Value) } };
        return box;
    }

    // Monday opens the strip: a workweek wall, read the way every calendar on
    // this machine reads it. WinRT defaults to Sunday.
    public static CalendarDatePicker Localized(CalendarDatePicker picker)
    {
        picker.FirstDayOfWeek = Windows.Globalization.DayOfWeek.Monday;
        // Components, not a single literal: the picker's own format is
        // resolved against the process's language at WinRT startup, and
        // only the components follow the app's.
        picker.DateFormat = AppState.S.Language switch
        {
            "de" => "{day.integer}.{month.integer}.{year.full}",
            "en" => picker.DateFormat,
            _ => "{day.integer}/{month.integer}/{year.full}",
        };
        return picker;
    }

    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    public static FontWeight Semibold => Microsoft.UI.Text.FontWeights.SemiBold;
}
