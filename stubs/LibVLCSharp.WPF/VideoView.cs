// Stand-in for LibVLCSharp.WPF's VideoView (the package is not served here). The real control hosts
// LibVLC's native video surface; this one is a plain ContentControl that holds the MediaPlayer the
// program hands it, so the program's XAML and code build and run unchanged.
using System.Windows;
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public static readonly DependencyProperty MediaPlayerProperty = DependencyProperty.Register(
        nameof(MediaPlayer), typeof(MediaPlayer), typeof(VideoView));

    public MediaPlayer? MediaPlayer
    {
        get => (MediaPlayer?)GetValue(MediaPlayerProperty);
        set => SetValue(MediaPlayerProperty, value);
    }
}
