// Stand-in for LibVLCSharp.WPF's VideoView (the LibVLCSharp.WPF package is not served here).
// A plain ContentControl that shows its Content (the player's overlay) and holds the
// MediaPlayer; it does not embed LibVLC's video output, which LibVLC then draws in its own window.
using System.Windows.Controls;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl, IDisposable
{
    public LibVLCSharp.Shared.MediaPlayer? MediaPlayer { get; set; }

    public void Dispose()
    {
        MediaPlayer = null;
        Content = null;
    }
}
