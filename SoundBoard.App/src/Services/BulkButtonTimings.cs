/*
 * Holds optional image and text timings in seconds and copies each start/duration pair onto a
 * button only when both values are present.
 */
using System.Text.Json;
using SoundBoard.App.Models;

#nullable enable

namespace SoundBoard.App.Services;

public sealed record BulkButtonTimings(double? ImageStart, double? ImageDuration,
    double? TextStart, double? TextDuration)
{
    /// <summary>
    /// Commas become dots and only a decimal point is allowed, so "1,5" gives 1.5. Signs, exponents
    /// and infinite or negative values are all rejected.
    /// </summary>
    public static bool TrySeconds(string text, out double value) =>
        double.TryParse(text.Replace(',', '.').Trim(),
            System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture,
            out value) && double.IsFinite(value) && value >= 0;

    /// Applies timings only when they are complete.
    public void ApplyTo(MediaButton button)
    {
        if (ImageStart is { } imageStart && ImageDuration is { } imageDuration)
        {
            button.ImageStartSeconds = imageStart;
            button.ImageDurationSeconds = imageDuration;
        }
        if (TextStart is { } textStart && TextDuration is { } textDuration)
        {
            button.TextStartSeconds = textStart;
            button.TextDurationSeconds = textDuration;
        }
    }
}
