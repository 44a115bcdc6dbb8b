/*
 * Collects image and text start and duration seconds to apply to several media buttons at once.
 * The constructor fills each box with the value all buttons share, or "0.0" when they differ.
 * Apply_Click checks only the ticked rows. It then shows an error, or stores the entered values in
 * Timings, with null for rows left unticked.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SoundBoard.App.Models;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

public partial class BulkButtonTimingsDialog : Window
{
    /// <summary>
    /// Stays null until Apply passes validation; unticked rows are null, meaning "leave unchanged".
    /// </summary>
    public BulkButtonTimings? Timings { get; private set; }

    public BulkButtonTimingsDialog(IReadOnlyList<MediaButton> buttons)
    {
        InitializeComponent();
        ImageStart.Text = FormatSharedSeconds(b => b.ImageStartSeconds, buttons);
        ImageDuration.Text = FormatSharedSeconds(b => b.ImageDurationSeconds, buttons);
        TextStart.Text = FormatSharedSeconds(b => b.TextStartSeconds, buttons);
        TextDuration.Text = FormatSharedSeconds(b => b.TextDurationSeconds, buttons);
    }

    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        double imageStart = 0.0;
        double imageDuration = 0.0;
        double textStart = 0.0;
        double textDuration = 0.0;
        string? error = null;

        // The checks are else-if and short-circuit, so at most one error shows and text fields go
        // unparsed once the image row fails.
        if (ChangeImage.IsChecked != true && ChangeText.IsChecked != true)
        {
            error = DesktopText.Get("BulkTimings_SelectRow");
        }
        else if (ChangeImage.IsChecked == true
            && (!BulkButtonTimings.TrySeconds(ImageStart.Text, out imageStart)
                || !BulkButtonTimings.TrySeconds(ImageDuration.Text, out imageDuration)))
        {
            error = DesktopText.Get("UI_Image_start_and_duration_must_235bc833");
        }
        else if (ChangeText.IsChecked == true
            && (!BulkButtonTimings.TrySeconds(TextStart.Text, out textStart)
                || !BulkButtonTimings.TrySeconds(TextDuration.Text, out textDuration)))
        {
            error = DesktopText.Get("UI_Text_start_and_duration_must_4cd674f3");
        }

        if (error != null)
        {
            ErrorMessage.Text = error;
            ErrorMessage.Visibility = System.Windows.Visibility.Visible;
            return;
        }

        Timings = new BulkButtonTimings(
            ChangeImage.IsChecked == true ? imageStart : null,
            ChangeImage.IsChecked == true ? imageDuration : null,
            ChangeText.IsChecked == true ? textStart : null,
            ChangeText.IsChecked == true ? textDuration : null);
        // In WPF this closes a dialog opened with ShowDialog and makes it return true.
        DialogResult = true;
    }

    private static string FormatSharedSeconds(System.Func<MediaButton, double> selector, IReadOnlyList<MediaButton> buttons)
    {
        // Take(2) is enough to tell one shared value from several. Values 1.5 and 1.5 give "1.5";
        // 1.5 and 2 give "0.0", as does an empty list.
        double[] values = buttons.Select(selector).Distinct().Take(2).ToArray();
        if (values.Length != 1)
        {
            return "0.0";
        }
        // Keeps at least one decimal (2 becomes "2.0") and uses '.' whatever the user's culture.
        return values[0].ToString("0.0###############", CultureInfo.InvariantCulture);
    }
}
