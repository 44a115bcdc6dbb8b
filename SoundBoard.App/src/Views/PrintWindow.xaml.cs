/*
 * Builds printable pages from playlists in one of two modes, either a report (first entry of
 * PrintType) or bingo cards, and lets the user preview, print or export them as PDF.
 * Generate_Click collects input on the UI thread, runs page preparation on a dedicated STA thread
 * through RunSta, then wraps the returned page images in a FixedDocument. _document, _pages and
 * _page are the shared preview state: ShowPage, paging, zoom and printing read them, and
 * ClearPreview resets them whenever an option changes or generation fails. IsBusy, set through
 * SetBusy, blocks re-entry, disables the controls and cancels closing while work is running.
 */
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SoundBoard.App.Models;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

public partial class PrintWindow : Window
{
    /// <summary>
    /// Non-null only after a successful generation; every preview, paging and print path returns
    /// early without it.
    /// </summary>
    private FixedDocument? _document;
    /// <summary>
    /// Zero-based index into _document.Pages; each generation resets it to 0.
    /// </summary>
    private int _page;
    /// <summary>
    /// Stays false until the constructor has set the initial selections, so OptionsChanged ignores
    /// events raised by those assignments.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True shows the page at its own size; false fits it to the preview host.
    /// </summary>
    private bool _zoomed;
    /// <summary>
    /// Kept apart from _document so PDF export can build its own document from the same images on a
    /// worker thread.
    /// </summary>
    private IReadOnlyList<DrawingImage>? _pages;
    private readonly List<Playlist> _playlists;
    public bool IsBusy { get; private set; }

    private bool IsBordero => PrintType.SelectedIndex == 0;
    private string _jobName = "Media Board";

    public PrintWindow(IEnumerable<Playlist> playlists, Playlist? selected)
    {
        InitializeComponent();
        _playlists = playlists.ToList();
        PlaylistInput.ItemsSource = _playlists;
        BorderoPlaylists.ItemsSource = _playlists;
        if (selected != null) BorderoPlaylists.SelectedItems.Add(selected);
        PlaylistInput.SelectedItem = selected;
        _ready = true;
        UpdateOptions();
        DesktopText.Set(Status, nameof(Status.Text), DesktopText.Get("UI_Generate_a_preview_for_the_38933c55"));
        // Closing is cancelled while IsBusy, so the window stays open until generation or export
        // finishes.
        Closing += (_, e) => { if (IsBusy) e.Cancel = true; };
    }

    private void OptionsChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        UpdateOptions();
        // Any option change discards the preview, because it no longer matches the chosen
        // settings.
        ClearPreview();
        DesktopText.Set(Status, nameof(Status.Text), DesktopText.Get("UI_Generate_a_preview_for_the_9d469eeb"));
    }

    private void UpdateOptions()
    {
        BorderoOptions.Visibility = IsBordero ? Visibility.Visible : Visibility.Collapsed;
        BingoPlaylistOptions.Visibility = BingoCountOptions.Visibility = BingoLayoutOptions.Visibility = BingoStyleOptions.Visibility = IsBordero ? Visibility.Collapsed : Visibility.Visible;
        // Index 1 lets the user pick playlists; index 0 uses played-only rows across all
        // playlists.
        BorderoPlaylists.Visibility = BorderoSource.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ClearPreview()
    {
        Preview.Content = null;
        _document = null;
        _pages = null;
        EmptyPreview.Visibility = Visibility.Visible;
        PrintButton.IsEnabled = PdfButton.IsEnabled = PreviousButton.IsEnabled = NextButton.IsEnabled = false;
        ZoomButton.IsEnabled = false;
        PageLabel.Text = "0 / 0";
        DesktopText.Set(GenerateButton, nameof(Button.Content), DesktopText.Get("UI_Generate_49e49bb4"));
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        // In bingo mode an existing set of cards is replaced only after a Yes; a null dialog
        // result counts as No.
        if (!IsBordero && _document != null && !(new AppDialog(DesktopText.Get("UI_Replace_the_current_cards_with_b80641a7"), DesktopText.Get("UI_Regenerate_cards_0e04ce40"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) { Owner = this }.ShowDialog() ?? false)) return;
        try
        {
            if (IsBordero)
            {
                var playedOnly = BorderoSource.SelectedIndex == 0;
                // Played-only mode passes every playlist; otherwise only the ones ticked in
                // BorderoPlaylists.
                var selectedPlaylists = playedOnly ? _playlists : BorderoPlaylists.SelectedItems.Cast<Playlist>().ToList();
                var rows = BorderoService.Collect(selectedPlaylists, playedOnly);
                SetBusy(true, DesktopText.Get("UI_Generating_report_194254c2"));
                // The await resumes on the UI thread, so the document and controls below are
                // touched from there.
                _pages = await RunSta(() => BorderoService.PreparePages(rows, playedOnly));
                _document = MusicBingoService.CreateDocument(_pages);
                Preview.Content = null;
                _page = 0;
                ShowPage();
                _jobName = DesktopText.Get("UI_Media_Board_Bordero_161f98c3");
                PrintButton.IsEnabled = PdfButton.IsEnabled = true;
                DesktopText.Set(GenerateButton, nameof(Button.Content), DesktopText.Get("UI_Regenerate_1651031b")); Status.Text = DesktopText.Format("UI_0_songs_A4_portrait_51fc4cd5", rows.Count);
                return;
            }
            // Validation failures are thrown so the catch block shows them in Status and a dialog
            // and clears the preview.
            if (PlaylistInput.SelectedItem is not Playlist playlist) throw new System.InvalidOperationException(DesktopText.Get("UI_Select_a_playlist_e357d1b9"));
            // For example "12" gives 12 cards, while "abc" or an empty box stops here.
            if (!int.TryParse(CountInput.Text, out var count)) throw new System.InvalidOperationException(DesktopText.Get("UI_Enter_a_whole_number_of_27d682ea"));
            // Copies only the titles into a new playlist on the UI thread, so the worker thread
            // never reads the live playlist.
            var snapshot = new Playlist { Name = playlist.Name };
            foreach (var title in MusicBingoService.Titles(playlist))
                snapshot.Buttons.Add(new MediaButton { OverlayText = title });
            // Layout index 0 puts two cards on a page; any other index puts one.
            var perPage = LayoutInput.SelectedIndex == 0 ? 2 : 1;
            var style = StyleInput.SelectedIndex == 1 ? BingoPrintStyle.Clean : BingoPrintStyle.Text;
            SetBusy(true, DesktopText.Get("UI_Generating_balanced_cards_69e2f341"));
            // Generation and page preparation share one worker call, which returns the card batch
            // and its pages as a tuple.
            var result = await RunSta(() =>
            {
                var generated = MusicBingoService.Generate(snapshot, count);
                return (generated, Pages: MusicBingoService.PreparePages(generated, perPage, style));
            });
            var batch = result.generated;
            _pages = result.Pages;
            _document = MusicBingoService.CreateDocument(_pages);
            Preview.Content = null;
            _page = 0;
            ShowPage();
            _jobName = DesktopText.Get("UI_Media_Board_Music_Bingo_201bc8eb");
            PrintButton.IsEnabled = PdfButton.IsEnabled = true;
            DesktopText.Set(GenerateButton, nameof(Button.Content), DesktopText.Get("UI_Regenerate_1651031b")); Status.Text = DesktopText.Format("UI_0_cards_4_rows_x_e945b191", count, batch.Code);
        }
        catch (System.Exception ex)
        {
            // The overlay is hidden before the dialog opens; the finally block repeats
            // SetBusy(false) without harm.
            SetBusy(false);
            ClearPreview();
            Status.Text = ex.Message;
            new AppDialog(ex.Message, DesktopText.Get("UI_Cannot_generate_preview_6bec9ef5"), MessageBoxButton.OK, MessageBoxImage.Warning) { Owner = this }.ShowDialog();
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Enables or disables every child of ContentRoot except the overlay itself; with no message
    /// the overlay label is cleared.
    /// </summary>
    private void SetBusy(bool busy, string message = "")
    {
        IsBusy = busy;
        foreach (System.Windows.UIElement element in ContentRoot.Children)
            if (!ReferenceEquals(element, BusyOverlay)) element.IsEnabled = !busy;
        BusyLabel.Text = message;
        BusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Runs the operation on a new background STA thread and hands its result or exception to the
    /// returned task. Asynchronous continuations keep the awaiting code off the worker thread, and
    /// the background flag lets the process exit while it runs.
    /// </summary>
    private static Task<T> RunSta<T>(System.Func<T> operation)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = new Thread(() =>
        {
            try { completion.SetResult(operation()); }
            catch (System.Exception ex) { completion.SetException(ex); }
        }) { IsBackground = true };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        return completion.Task;
    }

    private void ShowPage()
    {
        if (_document == null) return;
        Preview.Content = null;
        var page = _document.Pages[_page].Child;
        // Only the first child's Source is reused, in a new Image, because a WPF element can have
        // just one parent and the original stays in the FixedPage.
        Preview.Content = new Image { Source = ((Image)page.Children[0]).Source, Width = page.Width, Height = page.Height };
        EmptyPreview.Visibility = Visibility.Collapsed; PageLabel.Text = $"{_page + 1} / {_document.Pages.Count}";
        // For example with 3 pages and _page 2, the label reads "3 / 3", Previous is enabled and
        // Next is disabled.
        PreviousButton.IsEnabled = _page > 0; NextButton.IsEnabled = _page + 1 < _document.Pages.Count;
        ZoomButton.IsEnabled = true;
        UpdatePreviewSize();
    }

    private void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e) => UpdatePreviewSize();

    private void Zoom_Click(object sender, RoutedEventArgs e)
    {
        _zoomed = !_zoomed;
        UpdatePreviewSize();
    }

    private void UpdatePreviewSize()
    {
        if (_document == null) return;
        var page = _document.Pages[_page].Child;
        // The fitted size leaves a 26-unit margin and never drops below 1; a host 826 wide gives
        // 800.
        PreviewScale.Width = _zoomed ? page.Width : System.Math.Max(1, PreviewHost.ActualWidth - 26);
        PreviewScale.Height = _zoomed ? page.Height : System.Math.Max(1, PreviewHost.ActualHeight - 26);
    }

    private void Previous_Click(object sender, RoutedEventArgs e) { if (_page > 0) { _page--; ShowPage(); } }
    private void Next_Click(object sender, RoutedEventArgs e) { if (_document != null && _page + 1 < _document.Pages.Count) { _page++; ShowPage(); } }

    /// <summary>
    /// The same A4 portrait, one-sided ticket is used by both printing and PDF export.
    /// </summary>
    private static PrintTicket A4Ticket() => new() { PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4), PageOrientation = PageOrientation.Portrait, PagesPerSheet = 1, Duplexing = Duplexing.OneSided };
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_document == null) return;
        try
        {
            var dialog = new PrintDialog { PrintTicket = A4Ticket() };
            // Printing happens only when the dialog is confirmed; a failure is reported in Status
            // without a dialog.
            if (dialog.ShowDialog() == true) dialog.PrintDocument(_document.DocumentPaginator, _jobName);
        }
        catch (System.Exception ex) { DesktopText.Set(Status, "Text", DesktopText.Concat(DesktopText.Get("UI_Printing_failed_3b2bda79"), ex.Message)); }
    }

    private async void Pdf_Click(object sender, RoutedEventArgs e)
    {
        if (_pages == null || IsBusy) return;
        try
        {
            // Pages and job name are copied to locals so the worker uses the values from the
            // moment of the click.
            var pages = _pages; var jobName = _jobName; SetBusy(true, DesktopText.Get("UI_Exporting_PDF_805aa7f2"));
            await RunSta(() =>
            {
                using var server = new LocalPrintServer();
                using var queues = server.GetPrintQueues();
                // Takes the first queue whose driver name contains the PDF printer name, ignoring
                // case; if none is found, the exception reaches the error dialog.
                var pdf = queues.FirstOrDefault(q => q.QueueDriver.Name.Contains("Microsoft Print To PDF", System.StringComparison.OrdinalIgnoreCase))
                          ?? throw new System.InvalidOperationException(DesktopText.Get("UI_Enable_Microsoft_Print_to_PDF_d7193e1d"));
                // A fresh document is built on this thread instead of reusing _document, which was
                // created on the UI thread.
                new PrintDialog { PrintQueue = pdf, PrintTicket = A4Ticket() }.PrintDocument(MusicBingoService.CreateDocument(pages).DocumentPaginator, jobName);
                // The value only satisfies RunSta's need for a result.
                return true;
            });
        }
        catch (System.Exception ex) { SetBusy(false); DesktopText.Set(Status, "Text", DesktopText.Concat(DesktopText.Get("UI_PDF_export_failed_8d71bfce"), ex.Message)); new AppDialog(Status.Text, DesktopText.Get("UI_PDF_export_1236501c"), MessageBoxButton.OK, MessageBoxImage.Error) { Owner = this }.ShowDialog(); }
        finally { SetBusy(false); }
    }
}
