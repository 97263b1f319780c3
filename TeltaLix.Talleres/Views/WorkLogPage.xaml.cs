/*
 * Shows and edits one visit's work journal. Load fetches the visit and its stages and captures
 * into the visit and work fields, and Show rebuilds the heading and one card per stage from them,
 * with Stage, Tile and Suggestions building the pieces. Every edit goes through Act, which turns
 * an exception into a message in the Error bar; changes that alter the journal's shape go through
 * Busy, which then reloads through Load and keeps the change's error visible. Notes are saved when
 * their box loses focus, and the words already written across the visit feed the completion
 * buttons under each note.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TeltaLix.Talleres.Controls;
using TeltaLix.Talleres.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace TeltaLix.Talleres.Views;

/// <summary>The work journal of one visit — its stages, oldest first.</summary>
/// <remarks>
/// Each stage has its note and its captures grouped by where on the car they were taken;
/// stages, notes and captures are added, edited and removed here, and a stage can be handed
/// on to one of the shop's phones.
/// </remarks>
public sealed partial class WorkLogPage : Page
{
    /// <summary>
    /// Replaced by the navigation parameter when one is given; the "demo" id is resolved in Load.
    /// </summary>
    WorkLogTarget target = new("demo");
    /// <summary>
    /// Null until a load finds the visit; Show and the adding methods rely on it being set.
    /// </summary>
    Appointment? visit;
    /// <summary>
    /// Stages and captures of the current visit, replaced wholesale on each load.
    /// </summary>
    WorkData work = new([], []);

    /// <summary>The words of this visit's notes, for completing the one being typed.</summary>
    List<string> words = new();

    public WorkLogPage()
    {
        InitializeComponent();
        NewStage.Content = AppState.T("work.newLog");
        Final.Content = AppState.T("work.finish");
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // A parameter of another type keeps the previous target, so navigating back without one
        // reopens the same visit.
        target = e.Parameter as WorkLogTarget ?? target;
        // The fire-and-forget load reports its own failures through Fail.
        _ = Load(target.Focus);
    }

    /// <summary>Opens the visit and its work; with <paramref name="focus"/>, that stage's note gets the caret.</summary>
    async Task Load(string? focus = null)
    {
        // Each load starts with the error bar closed; Busy reopens it afterwards when the change
        // itself failed.
        Error.IsOpen = false;
        Spinner.Visibility = Visibility.Visible;
        try
        {
            // "demo" is the sample data's first car in the shop.
            if (target.AppointmentId == "demo")
                target = target with { AppointmentId = (await AppState.Data.ListInShop(AppState.Shop.Id)).FirstOrDefault()?.Id ?? "" };
            // With no car in the shop the id above becomes "" and this lookup decides what is
            // shown.
            visit = await AppState.Data.GetAppointment(target.AppointmentId);
            // The stage commands are hidden whenever there is no visit to add stages to.
            Commands.Visibility = visit is null ? Visibility.Collapsed : Visibility.Visible;
            if (visit is null)
            {
                Stages.Children.Clear();
                Stages.Children.Add(Ui.Secondary(AppState.T("work.notFound"), center: true));
                return;
            }
            // Read only when the visit exists; a failure here or above goes to Fail and leaves the
            // old cards in place.
            work = await AppState.Data.ListWork(visit.Id);
            Show(focus);
        }
        catch (System.Exception ex) { Fail(ex); }
        finally { Spinner.Visibility = Visibility.Collapsed; }
    }

    void Show(string? focus)
    {
        // Rebuilds the heading and every stage card from scratch, so it can run after any reload.
        var s = AppState.S;
        var v = visit!;
        Heading.Children.Clear();
        Heading.Children.Add(VehicleTag.Build(v.Vehicle, v.Client?.Name, s.T("common.empty"), copy: true));
        if (v.Title.Length > 0) Heading.Children.Add(Ui.Text(v.Title, "SubtitleTextBlockStyle"));

        // words are letters and '-' only, as NoteWords.PartialWord reads them: "rayado." offers "rayado"
        var notes = string.Join(" ", work.Logs.Select(l => l.Note).Concat(work.Photos.Select(p => p.Note))
            .Where(n => !string.IsNullOrEmpty(n)));
        // Punctuation and digits become spaces before the words are listed: "rayado." and
        // "rayado," both yield "rayado".
        words = NoteWords.List(System.Text.RegularExpressions.Regex.Replace(notes, @"[^\p{L}-]+", " "));

        Stages.Children.Clear();
        if (work.Logs.Count == 0) Stages.Children.Add(Ui.Secondary(s.T("work.empty")));
        // Counts progress stages only, in creation order; a named progress stage still takes its
        // number. Progress, final, progress read "1", the final title, "2".
        int n = 0;
        // Cards appear oldest first whatever order the data arrives in.
        foreach (var log in work.Logs.OrderBy(l => l.CreatedAt))
        {
            // named as the history names them
            if (log.Kind == WorkKind.Progress) n++;
            // The final report always has its fixed title; a progress stage uses its own name when
            // it has one.
            var title = log.Kind == WorkKind.Final
                ? s.T("work.finalTitle")
                : !string.IsNullOrWhiteSpace(log.Name) ? log.Name! : s.T("work.logTitle", ("n", n));
            var (card, note) = Stage(log, title);
            Stages.Children.Add(card);
            // Matching the focus id brings that stage into view and puts the caret at the end of
            // its note.
            if (log.Id == focus)
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    // Queued at low priority, so it runs after Show returns and the card is
                    // already in the page.
                    card.StartBringIntoView();
                    note.Focus(FocusState.Programmatic);
                    note.SelectionStart = note.Text.Length;
                });
        }
    }

    (Border Card, TextBox Note) Stage(WorkLog log, string title)
    {
        var s = AppState.S;
        // The stage's captures, found by LogId; the same list feeds deletion and the detail
        // numbers of its tiles.
        var photos = work.Photos.Where(p => p.LogId == log.Id).ToList();
        var panel = new StackPanel { Spacing = 10, Padding = new Thickness(18, 14, 18, 16) };

        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        left.Children.Add(Ui.Text(title, "BodyStrongTextBlockStyle", wrap: false));
        // The area pill appears only when the stage has an area.
        if (log.Area is { } area) left.Children.Add(HistoryPage.AreaPill(area));
        var when = Ui.Secondary(s.When(log.CreatedAt.LocalDateTime));
        when.VerticalAlignment = VerticalAlignment.Center;
        left.Children.Add(when);
        head.Children.Add(left);

        var menu = new MenuFlyout();
        // Only progress stages can be renamed; every stage can be sent to a phone or deleted.
        if (log.Kind == WorkKind.Progress) Item(menu, "work.rename", "\uE70F", () => Rename(log, title));
        Item(menu, "work.phone", "\uE8EA", () => SendToPhone(log));
        Item(menu, "work.delete", "\uE74D", async () =>
        {
            // Deletion asks first and sends the stage with its captures; Busy then reloads the
            // journal.
            if (await Ui.Confirm(s.T("work.delete") + ": " + title, s.T("work.deleteConfirm"), s.T("work.delete")))
                await Busy(() => AppState.Data.DeleteWorkLog(log, photos));
        });
        var more = new Button
        {
            Content = Ui.Icon("\uE712", 14), Flyout = menu, VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
        };
        ToolTipService.SetToolTip(more, s.T("native.vehicle.more"));
        Grid.SetColumn(more, 1);
        head.Children.Add(more);
        panel.Children.Add(head);

        // Notes are capped at 4000 characters and may span lines.
        var note = new TextBox
        {
            Header = s.T("work.note"), PlaceholderText = s.T("work.notePlaceholder"), Text = log.Note ?? "",
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64, MaxLength = 4000,
        };
        // Saves on leaving the box, not on each key: the note is compared trimmed against the
        // stored one, so changing only surrounding spaces saves nothing.
        note.LostFocus += async (_, _) =>
        {
            if (note.Text.Trim() == (log.Note ?? "")) return;
            // The local note is updated only after the save succeeds, so a failed save is retried
            // on the next focus loss.
            await Act(async () => { await AppState.Data.SetWorkLogNote(log.Id, note.Text); log.Note = note.Text.Trim(); });
        };
        panel.Children.Add(note);
        panel.Children.Add(Suggestions(note));

        // A stage with no area groups its captures under "".
        var groups = Rules.GroupCaptures(log.Area ?? "", photos);
        foreach (var group in groups)
        {
            // A heading appears when the group has a step, or when there is more than one group so
            // the stepless one needs its "recent" label.
            if (group.Step is not null || groups.Count > 1)
                panel.Children.Add(Ui.Secondary(s.T(group.Step is null ? "work.step.recent" : "work.step." + group.Step), caption: true));
            var tiles = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 188 };
            foreach (var p in group.Items) tiles.Children.Add(Tile(p, photos));
            panel.Children.Add(tiles);
        }

        var add = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        add.Children.Add(Command("work.addPhotos", "\uE722", () => AddPhotos(log)));
        add.Children.Add(Command("work.addMedia", "\uE714", () => AddMedia(log)));
        panel.Children.Add(add);
        // The note box is returned with the card so Show can focus it.
        return (Ui.Card(panel, padding: new Thickness(0)), note);
    }

    /// <summary>Completions for the word at the caret, from the words already written in this visit.</summary>
    StackPanel Suggestions(TextBox box)
    {
        // The row is refilled on every text or caret change of the box it serves.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        void Update()
        {
            row.Children.Clear();
            // Offers the completions for the word at the caret, drawn from the visit's words
            // collected in Show.
            foreach (var word in NoteWords.At(box.Text, box.SelectionStart, box.SelectionLength, words))
            {
                // the box keeps the focus, and with it the caret
                var b = new Button { Content = word, Padding = new Thickness(8, 2, 8, 2), AllowFocusOnInteraction = false };
                b.Click += (_, _) =>
                {
                    // A completion that no longer fits the text leaves it untouched; otherwise the
                    // text is replaced and the caret set where the completion put it.
                    if (NoteWords.Complete(box.Text, box.SelectionStart, word) is not { } done) return;
                    box.Text = done.text;
                    box.SelectionStart = done.caret;
                };
                row.Children.Add(b);
            }
        }
        box.TextChanged += (_, _) => Update();
        box.SelectionChanged += (_, _) => Update();
        return row;
    }

    /// <summary>A capture: its preview (a photo opens larger), its length, its detail number, its note.</summary>
    FrameworkElement Tile(WorkPhoto p, List<WorkPhoto> all)
    {
        // Tiles are 176 by 120 on a 188-pixel grid, leaving room for the right margin.
        var s = AppState.S;
        var picture = new Grid
        {
            Width = 176, Height = 120, CornerRadius = new CornerRadius(6),
            Background = Ui.Brush("ControlFillColorSecondaryBrush"),
        };
        // A capture with a preview key shows that picture, loaded in the background; one without
        // shows the voice-note icon.
        if (Rules.PreviewOf(p) is { } key)
        {
            var image = new Image { Stretch = Stretch.UniformToFill };
            picture.Children.Add(image);
            _ = Preview(image, key);
        }
        else
        {
            var icon = Ui.Icon("\uE8D6", 28);   // a voice note has no picture
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            picture.Children.Add(icon);
        }
        // Videos and audio carry their length in the bottom right; photos never do.
        if (p.Media != WorkMedia.Photo && p.DurationMs is { } ms)
            picture.Children.Add(Badge(Rules.Duration(ms), HorizontalAlignment.Right, VerticalAlignment.Bottom));
        // The detail number is worked out against all of the stage's captures and printed in the
        // page's culture.
        if (NoteWords.DetailNumber(p, all) is { } number)
            picture.Children.Add(Badge(number.ToString(s.Culture), HorizontalAlignment.Left, VerticalAlignment.Top));

        var delete = new Button
        {
            Content = Ui.Icon("\uE74D", 12), Padding = new Thickness(6), Margin = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
        };
        ToolTipService.SetToolTip(delete, s.T("work.capture.delete"));
        delete.Click += async (_, _) =>
        {
            // Deleting asks first, then goes through Busy so the journal reloads.
            if (await Ui.Confirm(s.T("work.capture.delete"), s.T("work.capture.deleteConfirm"), s.T("work.capture.delete")))
                await Busy(() => AppState.Data.DeleteWorkPhoto(p));
        };

        var top = new Grid();
        // Only photos open larger; a video or audio tile is a plain picture.
        if (p.Media == WorkMedia.Photo)
        {
            var open = new Button { Content = picture, Padding = new Thickness(0), BorderThickness = new Thickness(0) };
            open.Click += async (_, _) => await OpenPhoto(p);
            top.Children.Add(open);
        }
        else top.Children.Add(picture);
        top.Children.Add(delete);

        var note = new TextBox { PlaceholderText = s.T("work.captureNote"), Text = p.Note ?? "", Width = 176, MaxLength = 500 };
        // Saved the same way as a stage note: on leaving the box, only when the trimmed text
        // differs, and recorded locally after success.
        note.LostFocus += async (_, _) =>
        {
            if (note.Text.Trim() == (p.Note ?? "")) return;
            await Act(async () => { await AppState.Data.SetWorkNote(p.Id, note.Text); p.Note = note.Text.Trim(); });
        };
        return new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 12, 12), Children = { top, note } };
    }

    /// <summary>
    /// White caption text on black at alpha 0xB0 so it reads over any picture.
    /// </summary>
    static Border Badge(string text, HorizontalAlignment h, VerticalAlignment v)
    {
        var t = Ui.Text(text, "CaptionTextBlockStyle", wrap: false);
        t.Foreground = new SolidColorBrush(Colors.White);
        return new Border
        {
            Child = t, Padding = new Thickness(6, 1, 6, 2), Margin = new Thickness(6), CornerRadius = new CornerRadius(4),
            HorizontalAlignment = h, VerticalAlignment = v,
            Background = new SolidColorBrush(ColorHelper.FromArgb(0xB0, 0, 0, 0)),
        };
    }

    /// <summary>
    /// A failed preview is only logged; the tile keeps its grey background.
    /// </summary>
    static async Task Preview(Image image, string key)
    {
        try { image.Source = await WorkPhotos.Image(await AppState.Data.WorkImage(key)); }
        catch (System.Exception ex) { Log.Write($"work image {key}: {ex.Message}"); }
    }

    /// <summary>The photo at full size, turned a quarter at a time for viewing.</summary>
    async Task OpenPhoto(WorkPhoto p)
    {
        var s = AppState.S;
        byte[] bytes;
        // A failed download reports through the page's error bar and no dialog opens.
        try { bytes = await AppState.Data.WorkImage(p.Path); }
        catch (System.Exception ex) { Fail(ex); return; }
        var quarters = 0;
        // The original bytes are kept so every turn starts from them.
        var image = new Image { Source = await WorkPhotos.Image(bytes), MaxHeight = 520, Stretch = Stretch.Uniform };
        async Task Turn(int by)
        {
            // The total of quarter turns is sent each time, not the step: left, left, right gives
            // -1, the same as one turn left.
            quarters += by;
            image.Source = await WorkPhotos.Turned(bytes, quarters);
        }
        var turnLeft = new Button { Content = s.T("work.turnLeft") };
        turnLeft.Click += async (_, _) => await Turn(-1);
        var turnRight = new Button { Content = s.T("work.turnRight") };
        turnRight.Click += async (_, _) => await Turn(1);
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(image);
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { turnLeft, turnRight } });
        if (!string.IsNullOrEmpty(p.Note)) body.Children.Add(Ui.Text(p.Note));
        // The dialog is titled with the time the photo was taken, or its upload time when that is
        // unknown; with no primary button it only closes.
        await Ui.Dialog(s.When((p.TakenAt ?? p.CreatedAt).LocalDateTime), body, null, s.T("native.web.close"), width: 720).ShowAsync();
    }

    async Task AddPhotos(WorkLog log)
    {
        var files = await Picker(PickerLocationId.PicturesLibrary, ".jpg", ".jpeg", ".png", ".heic", ".webp").PickMultipleFilesAsync();
        // A cancelled picker returns an empty list and nothing is uploaded.
        if (files.Count == 0) return;
        // All files go up inside one Busy, so the journal reloads once; a failure stops the loop,
        // leaving the earlier files uploaded.
        await Busy(async () =>
        {
            foreach (var file in files)
            {
                // Each file is encoded to a full image and a thumbnail before upload.
                var (full, thumb) = await WorkPhotos.Encode(file);
                // an unset date comes back as the zero file time
                var taken = (await file.Properties.GetImagePropertiesAsync()).DateTaken;
                // A year of 1601 or earlier means no date was recorded and is sent as null.
                await AppState.Data.AddWorkPhoto(AppState.Shop.Id, visit!.Id, log.Id, full, thumb, taken.Year > 1601 ? taken : null);
            }
        });
    }

    /// <summary>A video or a voice note, shrunk before it goes up.</summary>
    async Task AddMedia(WorkLog log)
    {
        // Only the video and audio extensions of WorkMediaShrink can be picked.
        var file = await Picker(PickerLocationId.VideosLibrary,
            WorkMediaShrink.VideoExtensions.Concat(WorkMediaShrink.AudioExtensions).ToArray()).PickSingleFileAsync();
        // Null means the picker was cancelled.
        if (file is null) return;
        await Busy(async () =>
        {
            try
            {
                // The kind decides the shrinking and whether a poster frame goes with it; audio
                // has none.
                switch (WorkMediaShrink.KindOf(file))
                {
                    case WorkMedia.Video:
                        var (video, poster, length) = await WorkMediaShrink.Video(file);
                        await AppState.Data.AddWorkMedia(AppState.Shop.Id, visit!.Id, log.Id, WorkMedia.Video, video, poster, length, null);
                        break;
                    case WorkMedia.Audio:
                        var (audio, duration) = await WorkMediaShrink.Audio(file);
                        await AppState.Data.AddWorkMedia(AppState.Shop.Id, visit!.Id, log.Id, WorkMedia.Audio, audio, null, duration, null);
                        break;
                    default:
                        // Any other kind is reported as unsupported.
                        throw new MediaShrinkException(true);
                }
            }
            catch (MediaShrinkException x)
            {
                Log.Write("media: " + x.Message);
                // Either way the bar is open when Busy checks it, so the message survives the
                // reload.
                Error.Message = AppState.T(x.Unsupported ? "work.media.unsupported" : "work.media.unreadable");
                Error.IsOpen = true;
            }
        });
    }

    /// <summary>
    /// Pickers in a desktop WinUI window must be tied to the window handle, as InitializeWithWindow
    /// does here.
    /// </summary>
    static FileOpenPicker Picker(PickerLocationId start, params string[] types)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = start, ViewMode = PickerViewMode.Thumbnail };
        foreach (var type in types) picker.FileTypeFilter.Add(type);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(MainWindow.Current));
        return picker;
    }

    async void OnNewStage(object sender, RoutedEventArgs e) => await Start(WorkKind.Progress);

    async void OnFinal(object sender, RoutedEventArgs e) => await Start(WorkKind.Final);

    /// <summary>A new stage or the final report, with the caret in its note.</summary>
    async Task Start(string kind)
    {
        if (visit is null) return;
        // The value StartWorkLog returns is passed as the focus, so the reload puts the caret in
        // the new stage's note.
        try { await Load(await AppState.Data.StartWorkLog(AppState.Shop.Id, visit.Id, kind)); }
        catch (System.Exception ex) { Fail(ex); }
    }

    async Task Rename(WorkLog log, string title)
    {
        var s = AppState.S;
        var box = Ui.Box(s.T("work.name"), log.Name ?? "", 80);
        // The placeholder shows the title the stage has now, including its number when it has no
        // name.
        box.PlaceholderText = title;
        var error = Ui.HiddenError();
        var dialog = Ui.Dialog(s.T("work.rename"), new StackPanel { Spacing = 12, Children = { box, error } },
            s.T("workshop.save"), s.T("workshop.cancel"), width: 400);
        Ui.OnPrimary(dialog, error, () => AppState.Data.SetWorkLogName(log.Id, box.Text));
        // The journal reloads only after a saved rename.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) await Load();
    }

    /// <summary>"Continue on a phone": one of the shop's signed-in phones gets the stage.</summary>
    async Task SendToPhone(WorkLog log)
    {
        var s = AppState.S;
        List<ShopDevice> phones;
        // Only phones that have not signed out can take the stage.
        try { phones = (await AppState.Data.ListDevices(AppState.Shop.Id)).Devices.Where(d => d.SignedOutAt is null).ToList(); }
        catch (System.Exception ex) { Fail(ex); return; }
        // With no phone to choose, a plain notice replaces the picker.
        if (phones.Count == 0)
        {
            await Ui.Dialog(s.T("work.phone"), Ui.Text(s.T("work.phone.none")), null, s.T("native.web.close"), width: 400).ShowAsync();
            return;
        }
        // The first phone is preselected, so the send always has a valid index, and the aliases
        // are listed in the order of phones.
        var pick = new RadioButtons { Header = s.T("work.phone.pick"), ItemsSource = phones.Select(d => d.Alias).ToList(), SelectedIndex = 0 };
        var error = Ui.HiddenError();
        var dialog = Ui.Dialog(s.T("work.phone"), new StackPanel { Spacing = 12, Children = { pick, error } },
            s.T("work.phone.send"), s.T("workshop.cancel"), width: 400);
        // Sending leaves the journal as it is, so nothing is reloaded afterwards.
        Ui.OnPrimary(dialog, error, () => AppState.Data.SendToDevice(AppState.Shop.Id, phones[pick.SelectedIndex].Id, visit!.Id, log.Id));
        await dialog.ShowAsync();
    }

    static void Item(MenuFlyout menu, string key, string glyph, System.Func<Task> act)
    {
        var item = new MenuFlyoutItem { Text = AppState.T(key), Icon = new FontIcon { Glyph = glyph } };
        // The click awaits the action, whose own handlers report failures.
        item.Click += async (_, _) => await act();
        menu.Items.Add(item);
    }

    static Button Command(string key, string glyph, System.Func<Task> act)
    {
        var b = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { Ui.Icon(glyph, 14), new TextBlock { Text = AppState.T(key) } },
            },
        };
        b.Click += async (_, _) => await act();
        return b;
    }

    /// <summary>A change, then the journal as it now stands.</summary>
    async Task Busy(System.Func<Task> change)
    {
        // Shows the spinner at once; Load hides it again when it finishes.
        Spinner.Visibility = Visibility.Visible;
        Error.IsOpen = false;
        await Act(change);
        // Read before Load, which closes the bar at its start.
        var failed = Error.IsOpen;
        // Reloads whether or not the change succeeded, so the page shows what the server now
        // holds.
        await Load();
        Error.IsOpen |= failed;   // the reload closes the bar; the change's message stays
    }

    async Task Act(System.Func<Task> change)
    {
        // Any failure of the change is caught and shown instead of escaping the event handler.
        try { await change(); }
        catch (System.Exception ex) { Fail(ex); }
    }

    void Fail(System.Exception ex)
    {
        // Logged with the work-log prefix, then shown through the translated key for the
        // exception.
        Log.Write("work log: " + ex.Message);
        Error.Message = AppState.T(ErrorKeys.Of(ex));
        Error.IsOpen = true;
    }
}
