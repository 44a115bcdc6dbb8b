/*
 * Builds a printable preview of either a bordero song report (first print type) or a batch of
 * music bingo cards from one playlist, lets the user page through and zoom it, and then prints it
 * or exports it to PDF. Page images are rendered on a separate STA thread through RunSta.
 * Meanwhile SetBusy disables the window and the Closing handler refuses to close it. The rendered
 * images are wrapped in a FixedDocument that drives the preview, paging and printing.
 * OptionsChanged discards the current preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using PrintDialog = System.Windows.Controls.PrintDialog;

namespace SoundBoard.App.Views;

public partial class PrintWindow : Window
{
    /// <summary>
    /// _document and _pages are set and cleared together; _pages is kept so PDF export can build
    /// its own document on another thread, since a FixedDocument is tied to the thread that created
    /// it.
    /// </summary>
    private FixedDocument? _document;
    private int _page;
    /// <summary>
    /// Stays false until the constructor has finished, so OptionsChanged ignores selection events
    /// raised while the controls are still being filled.
    /// </summary>
    private bool _ready;
    private bool _zoomed;
    private IReadOnlyList<System.Windows.Media.DrawingImage>? _pages;
    private readonly List<Playlist> _playlists;

    public bool IsBusy { get; private set; }
    private bool IsBordero => PrintType.SelectedIndex == 0;
    /// <summary>
    /// Used as the print job name; each successful generation replaces it with a name for that
    /// document type.
    /// </summary>
    private string _jobName = "Media Board";
    public PrintWindow(IEnumerable<Playlist> playlists, Playlist selected)
    {
        InitializeComponent();
        _playlists = playlists.ToList();
        PlaylistInput.ItemsSource = _playlists;
        BorderoPlaylists.ItemsSource = _playlists;
        // The selected playlist is preselected in both pickers; a null selection leaves the
        // bordero list empty.
        if (selected is not null) BorderoPlaylists.SelectedItems.Add(selected);
        PlaylistInput.SelectedItem = selected;
        _ready = true;
        UpdateOptions();
        DesktopText.Set(Status, "Text", DesktopText.Get("UI_Generate_a_preview_for_the_38933c55"));
        // Closing is cancelled while busy, so the window stays open while a background render is
        // still awaited.
        Closing += (_, e) => { if (IsBusy) e.Cancel = true; };
    }
    private void OptionsChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        UpdateOptions();
        ClearPreview();
        DesktopText.Set(Status, "Text", DesktopText.Get("UI_Generate_a_preview_for_the_9d469eeb"));
    }
    private void UpdateOptions()
    {
        BorderoOptions.Visibility = IsBordero ? Visibility.Visible : Visibility.Collapsed;
        // Bordero shows its own options, and bingo shows its three option groups; only one set is
        // visible at a time.
        BingoPlaylistOptions.Visibility = BingoCountOptions.Visibility = BingoLayoutOptions.Visibility = IsBordero ? Visibility.Collapsed : Visibility.Visible;
        // The bordero playlist list is shown only for the second source; the first source means
        // played songs from all playlists.
        BorderoPlaylists.Visibility = BorderoSource.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
    }
    private void ClearPreview()
    {
        Preview.Content = null;
        _document = null;
        _pages = null;
        EmptyPreview.Visibility = Visibility.Visible;
        // Every action that needs a generated document is disabled until the next successful
        // generation.
        PrintButton.IsEnabled = PdfButton.IsEnabled = PreviousButton.IsEnabled = NextButton.IsEnabled = false;
        ZoomButton.IsEnabled = false;
        PageLabel.Text = "0 / 0";
        DesktopText.Set(GenerateButton, "Content", DesktopText.Get("UI_Generate_49e49bb4"));
    }
    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        // Only bingo asks before replacing existing cards; any answer other than Yes, including
        // closing the dialog, aborts.
        if (!IsBordero && _document is not null && new AppDialog(DesktopText.Get("UI_Replace_the_current_cards_with_b80641a7"), DesktopText.Get("UI_Regenerate_cards_0e04ce40"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, null) { Owner = this }.ShowDialog() != true) return;
        try
        {
            string status;
            FixedDocument document;
            if (PrintType.SelectedIndex == 0)
            {
                bool playedOnly = BorderoSource.SelectedIndex == 0;
                // In played-only mode every playlist is passed, otherwise only the ones ticked in
                // the list.
                var playlists = playedOnly ? _playlists : BorderoPlaylists.SelectedItems.Cast<Playlist>().ToList();
                // Rows are collected on the UI thread from the live playlists before the busy
                // overlay appears.
                var rows = BorderoService.Collect(playlists, playedOnly);
                SetBusy(true, DesktopText.Get("UI_Generating_report_194254c2"));
                _pages = await RunSta(() => BorderoService.PreparePages(rows, playedOnly));
                status = DesktopText.Format("UI_0_songs_A4_portrait_51fc4cd5", rows.Count);
                _jobName = DesktopText.Get("UI_Media_Board_Bordero_161f98c3");
            }
            else
            {
                // Validation failures are thrown so the catch below reports them like any other
                // generation error.
                var selectedPlaylist = PlaylistInput.SelectedItem as Playlist
                    ?? throw new InvalidOperationException(DesktopText.Get("UI_Select_a_playlist_e357d1b9"));
                if (!int.TryParse(CountInput.Text, out int count))
                    throw new InvalidOperationException(DesktopText.Get("UI_Enter_a_whole_number_of_27d682ea"));
                // The worker thread receives a new Playlist holding only the name and one button
                // per title, not the selected playlist itself.
                var snapshot = new Playlist { Name = selectedPlaylist.Name };
                foreach (string title in MusicBingoService.Titles(selectedPlaylist))
                    snapshot.Buttons.Add(new MediaButton { OverlayText = title });
                // The first layout puts two cards on a page; any other layout puts one.
                int perPage = LayoutInput.SelectedIndex == 0 ? 2 : 1;
                SetBusy(true, DesktopText.Get("UI_Generating_balanced_cards_69e2f341"));
                (BingoBatch batch, IReadOnlyList<DrawingImage> generatedPages) = await RunSta(() =>
                {
                    BingoBatch generatedBatch = MusicBingoService.Generate(snapshot, count);
                    return (generatedBatch, MusicBingoService.PreparePages(generatedBatch, perPage));
                });
                _pages = generatedPages;
                status = DesktopText.Format("UI_0_cards_4_rows_x_e945b191", count, batch.Code);
                _jobName = DesktopText.Get("UI_Media_Board_Music_Bingo_201bc8eb");
            }
            // Both branches leave _pages set, so one document is built here on the UI thread from
            // the rendered images.
            document = MusicBingoService.CreateDocument(_pages!);
            Preview.Content = null;
            _document = document; _page = 0; ShowPage(); PrintButton.IsEnabled = PdfButton.IsEnabled = true;
            DesktopText.Set(GenerateButton, "Content", DesktopText.Get("UI_Regenerate_1651031b"));
            Status.Text = status;
        }
        catch (Exception ex) { SetBusy(false); ClearPreview(); Status.Text = ex.Message; new AppDialog(ex.Message, DesktopText.Get("UI_Cannot_generate_preview_6bec9ef5"), MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, null) { Owner = this }.ShowDialog(); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Every child of ContentRoot except the overlay is enabled or disabled, so the overlay itself
    /// stays usable and visible.
    /// </summary>
    private void SetBusy(bool busy, string message = "")
    {
        IsBusy = busy;
        foreach (UIElement child in ContentRoot.Children)
            if (!ReferenceEquals(child, BusyOverlay)) child.IsEnabled = !busy;
        BusyLabel.Text = message;
        BusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Runs operation on a new background STA thread and returns a task that completes with its
    /// result or exception; RunContinuationsAsynchronously keeps the awaiting code from running
    /// inline on the worker thread inside SetResult.
    /// </summary>
    private static Task<T> RunSta<T>(Func<T> operation)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { completion.SetResult(operation()); }
            catch (Exception ex) { completion.SetException(ex); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
    private void ShowPage()
    {
        if (_document is null) return;
        Preview.Content = null;
        // Each page is expected to hold an Image as its first child; a new Image sharing its
        // Source is shown, because the element already belongs to the document page.
        var page = _document.Pages[_page].Child;
        Preview.Content = new System.Windows.Controls.Image { Source = ((System.Windows.Controls.Image)page.Children[0]).Source, Width = page.Width, Height = page.Height };
        EmptyPreview.Visibility = Visibility.Collapsed;
        PageLabel.Text = $"{_page + 1} / {_document.Pages.Count}";
        // For example, with 3 pages and _page 2 the label reads "3 / 3", Previous is enabled and
        // Next is disabled.
        PreviousButton.IsEnabled = _page > 0; NextButton.IsEnabled = _page + 1 < _document.Pages.Count; ZoomButton.IsEnabled = true;
        UpdatePreviewSize();
    }
    private void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e) => UpdatePreviewSize();
    private void Zoom_Click(object sender, RoutedEventArgs e) { _zoomed = !_zoomed; UpdatePreviewSize(); }
    private void UpdatePreviewSize()
    {
        if (_document is null) return;
        var page = _document.Pages[_page].Child;
        // Zoomed shows the page at its own size; otherwise it fits the host minus a 26 px margin,
        // floored at 1, so a 500 px wide host gives 474.
        PreviewScale.Width = _zoomed ? page.Width : Math.Max(1, PreviewHost.ActualWidth - 26);
        PreviewScale.Height = _zoomed ? page.Height : Math.Max(1, PreviewHost.ActualHeight - 26);
    }
    private void Previous_Click(object sender, RoutedEventArgs e) { if (_page > 0) { _page--; ShowPage(); } }
    private void Next_Click(object sender, RoutedEventArgs e) { if (_document is not null && _page + 1 < _document.Pages.Count) { _page++; ShowPage(); } }
    /// <summary>
    /// Both printing and PDF export use A4 portrait, one page per sheet, single-sided, as the
    /// starting ticket.
    /// </summary>
    private static PrintTicket A4Ticket() => new()
    {
        PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4),
        PageOrientation = PageOrientation.Portrait,
        PagesPerSheet = 1,
        Duplexing = Duplexing.OneSided,
    };
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_document is null) return;
        try
        {
            var dialog = new PrintDialog { PrintTicket = A4Ticket() };
            // Prints only when the dialog is confirmed, with whatever ticket the user left in it.
            if (dialog.ShowDialog() == true) dialog.PrintDocument(_document.DocumentPaginator, _jobName);
        }
        catch (Exception ex) { DesktopText.Set(Status, "Text", DesktopText.Concat(DesktopText.Get("UI_Printing_failed_3b2bda79"), ex.Message)); }
    }
    private async void Pdf_Click(object sender, RoutedEventArgs e)
    {
        // Export needs only the page images, not the preview document, and is ignored while
        // another operation runs.
        if (_pages is null || IsBusy) return;
        try
        {
            // Fields are copied to locals so the worker uses the values current when the button
            // was clicked.
            var pages = _pages; var jobName = _jobName;
            SetBusy(true, DesktopText.Get("UI_Exporting_PDF_805aa7f2"));
            await RunSta(() =>
            {
                using var printServer = new LocalPrintServer();
                using var queues = printServer.GetPrintQueues();
                // Picks the first queue whose driver name contains this text, ignoring case;
                // otherwise export stops with the message below.
                PrintQueue? queue = queues.FirstOrDefault(q => q.QueueDriver.Name.Contains("Microsoft Print To PDF", StringComparison.OrdinalIgnoreCase));
                if (queue is null)
                    throw new InvalidOperationException(DesktopText.Get("UI_Enable_Microsoft_Print_to_PDF_d7193e1d"));
                // The document is rebuilt on the worker thread from the images, because the
                // preview's FixedDocument belongs to the UI thread; printing goes straight to the
                // PDF queue without showing a dialog.
                new PrintDialog { PrintQueue = queue, PrintTicket = A4Ticket() }
                    .PrintDocument(MusicBingoService.CreateDocument(pages).DocumentPaginator, jobName);
                // RunSta needs a result, so a placeholder value is returned.
                return true;
            });
        }
        catch (Exception ex)
        {
            SetBusy(false);
            DesktopText.Set(Status, "Text", DesktopText.Concat(DesktopText.Get("UI_PDF_export_failed_8d71bfce"), ex.Message));
            new AppDialog(Status.Text, DesktopText.Get("UI_PDF_export_1236501c"), MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, null) { Owner = this }.ShowDialog();
        }
        finally { SetBusy(false); }
    }
}
